namespace GALREVAN.FileManagementService.Entities;

/// <summary>One version of a node's work content; FkNodeId is the node it belongs to.</summary>
public class WorkContentEntity : NodeBaseEntity
{
    public Guid FkNodeId { get; set; }
}
