using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>A relation of a node to another node, of a relation type.</summary>
public class NodeRelationsEntity : AggregateRoot
{
    public Guid NodeId { get; set; }

    public Guid RelatedNodeId { get; set; }

    public string RelationType { get; set; }
}
