using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>A paragraph of a node's content, of one content type.</summary>
public class NodeContentEntity : AggregateRoot
{
    public Guid NodeId { get; set; }

    public string ParagraphContent { get; set; }

    public string ContentType { get; set; }
}
