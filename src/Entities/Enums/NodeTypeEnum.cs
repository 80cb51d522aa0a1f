namespace GALREVAN.FileManagementService.Entities.Enums;

/// <summary>The kind of a node; the NodeType column holds the first name of each value.</summary>
public enum NodeTypeEnum
{
    None = 0,
    NONE = None,
    Folder = 1,
    FOLDER = Folder,
    File = 2,
    FILE = File,
    Root = 3,
    ManagedFile = 4,
    VirtualFolder = 5,
    Undefined = 6,
}
