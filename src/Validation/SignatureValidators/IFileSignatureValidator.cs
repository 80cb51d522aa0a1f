/*
 * Checks whether a file's leading header bytes are acceptable.
 */
namespace GALREVAN.FileManagementService.Business.Validation.SignatureValidators
{
    public interface IFileSignatureValidator
    {
        bool IsValid(byte[] header);
    }
}
