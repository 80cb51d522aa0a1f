namespace GALREVAN.FileManagementService.Entities;

/// <summary>Where and what a stored file is; kept as JSON in the node's FileMetadata column.</summary>
public class FileMetadata
{
    public string FileName { get; set; }

    public string FileType { get; set; }

    public long FileSize { get; set; }

    public string Type { get; set; }

    public string FilePath { get; set; }

    public string AbsoluteUri { get; set; }
}
