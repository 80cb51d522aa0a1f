/*
 * Accepts a header only when it starts with the five-byte PDF marker.
 */
namespace GALREVAN.FileManagementService.Business.Validation.SignatureValidators;

public class PdfSignatureValidator: IFileSignatureValidator
{
    public bool IsValid(byte[] h)
    {
        // Shorter headers return false instead of indexing past the end.
        if (h.Length < 5) return false;

        // %PDF- = 25 50 44 46 2D
        return h[0] == 0x25 &&
               h[1] == 0x50 &&
               h[2] == 0x44 &&
               h[3] == 0x46 &&
               h[4] == 0x2D;
    }
}
