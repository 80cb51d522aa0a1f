/*
 * Checks an image header against a fixed byte sequence chosen by extension. The extension is
 * matched exactly as passed, with no lowercasing, so ".JPG" falls to the default and returns
 * false.
 */
namespace GALREVAN.FileManagementService.Business.Validation.SignatureValidators
{
    public class ImageSignatureValidator : IFileSignatureValidator
    {
        private readonly string _extension;

        public ImageSignatureValidator(string extension)
        {
            _extension = extension;
        }

        public bool IsValid(byte[] h) => _extension switch
        {
            ".jpg" or ".jpeg" => h.Length >= 3 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF,
            ".png" => h.Length >= 8 && h.Take(8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
            ".gif" => StartsWithAscii(h, "GIF87a") || StartsWithAscii(h, "GIF89a"),
            _ => false
        };

        /// <summary>
        /// Only the first s.Length bytes are compared, so longer headers still match.
        /// </summary>
        private static bool StartsWithAscii(byte[] h, string s)
            => h.Length >= s.Length && System.Text.Encoding.ASCII.GetBytes(s).SequenceEqual(h.Take(s.Length));
    }
}
