using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Models;

/// <summary>A node's fields to change; a field left null keeps its value.</summary>
public class NodeBasePatchUpdateRequestModel : NodeBaseEntity
{
    public bool CreateWorkContentVersion { get; set; }
}
