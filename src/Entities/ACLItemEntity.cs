/*
 * Turns one ACLItem of a node's access list into a storable row tied to an application and a node.
 * The copying constructor copies the item's object id, code, name, type and access type, and
 * stamps a fresh Id on every call, so converting the same item twice yields two distinct rows; the
 * empty constructor leaves every property at its default.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>One access item of a node's access list, as a row.</summary>
public class ACLItemEntity : AggregateRoot
{
    public ACLItemEntity()
    {
    }

    public ACLItemEntity(Guid applicationId, Guid nodeId, ACLItem item)
    {
        Id = Guid.NewGuid();
        ApplicationId = applicationId;
        NodeId = nodeId;
        ObjectId = item.ObjectId;
        ObjectCode = item.ObjectCode;
        ObjectName = item.ObjectName;
        ObjectType = item.ObjectType;
        AccessType = item.AccessType;
    }

    public Guid NodeId { get; set; }

    public string ObjectId { get; set; }

    public string ObjectCode { get; set; }

    public string ObjectName { get; set; }

    public ObjectType ObjectType { get; set; }

    public AccessType AccessType { get; set; }
}
