namespace GALREVAN.FileManagementService.Entities.Enums;

/// <summary>The status of a node; the Status column holds its name.</summary>
public enum NodeStatusEnum
{
    Active = 0,
    Inactive = 1,
}
