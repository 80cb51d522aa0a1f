using GALREVAN.FileManagementService.Entities.Enums;

namespace GALREVAN.FileManagementService.Models;

/// <summary>A node list's filters, with where in the tree to look and what to add to each node.</summary>
public class NodeQueryModel : NodeBaseQueryModel
{
    public Guid? ParentId { get; set; }

    public NodeTypeEnum? NodeTypeObj { get; set; }

    /// <summary>Whether the children of the parent's descendants count too.</summary>
    public bool GetRecursive { get; set; }

    public bool GetAncestor { get; set; }

    public bool GetDescendants { get; set; }

    public bool CheckChildren { get; set; }
}
