namespace GALREVAN.FileManagementService.Entities;

/// <summary>A file's relation to another object.</summary>
public class FileObjectsRelation
{
    public Guid FileId { get; set; }

    public Guid ObjectId { get; set; }

    public string ObjectType { get; set; }
}
