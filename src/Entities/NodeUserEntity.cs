using GALREVAN.Framework.DB.SeedWork;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>The root nodes of a user in an application.</summary>
public class NodeUserEntity : IAggregateRoot
{
    public Guid UserId { get; set; }

    public string RootNodeIds { get; set; }

    public Guid ApplicationId { get; set; }
}
