namespace GALREVAN.FileManagementService.Models;

/// <summary>Work-content versions: of one node, or of several.</summary>
public class WorkContentQueryModel : NodeQueryModel
{
    public Guid? ApplicationId { get; set; }

    public Guid? NodeId { get; set; }

    public IEnumerable<Guid> ListNodeId { get; set; }
}
