using GALREVAN.FileManagementService.Business.Validation.SignatureValidators;

namespace GALREVAN.FileManagementService.Business.Models;

/// <summary>
/// Describes one uploadable type: its extension, the content types accepted with it, and a check of
/// the file's leading bytes.
/// </summary>
public class AllowedFileType
{
    public required string Extension { get; init; } // e.g. ".png"
    public required string[] MimeTypes { get; init; } // allowed content types
    public required IFileSignatureValidator SignatureValidator { get; init; } // magic number check
}
