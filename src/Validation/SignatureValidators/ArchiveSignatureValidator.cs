/*
 * Checks whether a header starts with a known ZIP or RAR prefix, choosing the check from the
 * extension given at construction.
 */
namespace GALREVAN.FileManagementService.Business.Validation.SignatureValidators
{
    public class ArchiveSignatureValidator : IFileSignatureValidator
    {
        private readonly string _ext;

        public ArchiveSignatureValidator(string ext)
        {
            // Lowercased once here, so ".ZIP" and ".zip" select the same check. Any other
            // extension always gives false.
            _ext = ext.ToLowerInvariant();
        }

        public bool IsValid(byte[] h)
        {
            return _ext switch
            {
                ".zip" => IsZip(h),
                ".rar" => IsRar(h),
                _ => false
            };
        }

        private static bool IsZip(byte[] h)
        {
            // ZIP thường bắt đầu bằng 'P','K'
            if (h.Length < 4) return false;

            return StartsWith(h, new byte[] { 0x50, 0x4B, 0x03, 0x04 }) // PK\x03\x04
                || StartsWith(h, new byte[] { 0x50, 0x4B, 0x05, 0x06 }) // PK\x05\x06
                || StartsWith(h, new byte[] { 0x50, 0x4B, 0x07, 0x08 }); // PK\x07\x08
        }

        /// <summary>
        /// Needs no length guard, since StartsWith returns false for a header shorter than the
        /// prefix.
        /// </summary>
        private static bool IsRar(byte[] h)
        {
            // RAR4: 52 61 72 21 1A 07 00
            // RAR5: 52 61 72 21 1A 07 01 00
            return StartsWith(h, new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 }) ||
                   StartsWith(h, new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 });
        }

        /// <summary>
        /// Compares only the first prefix.Length bytes, so any further header bytes are ignored.
        /// </summary>
        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
                if (data[i] != prefix[i]) return false;
            return true;
        }
    }
}
