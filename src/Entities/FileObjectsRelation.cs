namespace GALREVAN.FileManagementService.Entities;

/// <summary>A file's relation to another object.</summary>
public class FileObjectsRelation
{
}
