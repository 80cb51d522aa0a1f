using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FileManagementService.Models;

/// <summary>Filters of an access-item list; each one that is set narrows the list.</summary>
public class AclQueryModel
{
    public IEnumerable<Guid> NodeIds { get; set; }

    /// <summary>Matched against both ObjectId and ObjectCode.</summary>
    public IEnumerable<string> ObjectIds { get; set; }

    public ObjectType? ObjectType { get; set; }

    public IEnumerable<AccessType> AccessTypes { get; set; }
}
