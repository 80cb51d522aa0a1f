namespace GALREVAN.FileManagementService.Entities;

/// <summary>A file: a node of type File whose content lives with a storage provider.</summary>
public class FileEntity : NodeBaseEntity
{
    public string FileUrl { get; set; }

    /// <summary>The name of the storage provider that holds the content.</summary>
    public string StorageProvider { get; set; }
}
