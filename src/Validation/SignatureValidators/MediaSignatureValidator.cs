/*
 * Checks a media header by extension, matched exactly as passed. An unlisted extension gives
 * false.
 */
using System.Text;

namespace GALREVAN.FileManagementService.Business.Validation.SignatureValidators
{
    public sealed class MediaSignatureValidator : IFileSignatureValidator
    {
        private readonly string _ext;

        public MediaSignatureValidator(string ext) => _ext = ext;

        /// <summary>
        /// Unlike the other cases, .mp4 looks for its marker anywhere in the header by decoding
        /// every byte as ASCII, so reading a longer header widens the search.
        /// </summary>
        public bool IsValid(byte[] h) => _ext switch
        {
            ".mp3" => StartsWithAscii(h, "ID3") || (h.Length > 1 && h[0] == 0xFF),      // MP3
            ".mp4" => Encoding.ASCII.GetString(h).Contains("ftyp"),                     // MP4 có atom 'ftyp'
            ".avi" => StartsWithAscii(h, "RIFF"),                                       // AVI = RIFF
            ".mid" => StartsWithAscii(h, "MThd"),                                       // MIDI = MThd
            _ => false
        };

        private static bool StartsWithAscii(byte[] h, string s)
            => h.Length >= s.Length && Encoding.ASCII.GetBytes(s).SequenceEqual(h.Take(s.Length));
    }
}
