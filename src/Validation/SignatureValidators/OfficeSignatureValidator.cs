/*
 * Checks Office headers by extension, matched as passed. The .docx and .xlsx case requires four or
 * more bytes but compares only the first two, which also begin every ZIP prefix in
 * ArchiveSignatureValidator.
 */
namespace GALREVAN.FileManagementService.Business.Validation.SignatureValidators
{
    public class OfficeSignatureValidator : IFileSignatureValidator
    {
        private readonly string _ext;

        public OfficeSignatureValidator(string ext)
        {
            _ext = ext;
        }

        public bool IsValid(byte[] h) => _ext switch
        {
            ".docx" or ".xlsx" =>
                // ZIP-based OOXML
                h.Length >= 4 && h[0] == 0x50 && h[1] == 0x4B,
            ".doc" or ".xls" =>
                // OLE2 compound document
                h.Length >= 8 && h.Take(8)
                 .SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }),
            _ => false
        };
    }
}
