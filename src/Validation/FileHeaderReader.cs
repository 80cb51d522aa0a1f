/*
 * Reads up to maxBytes from the start of an uploaded file, for the signature checks.
 */
using Microsoft.AspNetCore.Http;

namespace GALREVAN.FileManagementService.Business.Validation
{
    public class FileHeaderReader
    {
        public static async Task<byte[]> ReadAsync(IFormFile file, int maxBytes, CancellationToken ct)
        {
            var toRead = (int)Math.Min(file.Length, maxBytes);
            var buffer = new byte[toRead];

            await using var stream = file.OpenReadStream();
            // Fills the whole buffer, or throws EndOfStreamException if the stream ends early.
            await stream.ReadExactlyAsync(buffer.AsMemory(), ct);

            return buffer;
        }
    }
}
