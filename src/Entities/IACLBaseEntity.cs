using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>An item guarded by an access list.</summary>
public interface IACLBaseEntity
{
    ACLObject ACLObject { get; set; }
}

public static class ACLBaseEntityExtensions
{
    /// <summary>The item's own access items followed by those of its ancestors.</summary>
    public static List<ACLItem> CombineACLItems(this IACLBaseEntity entity, IEnumerable<IACLBaseEntity> ancestors)
    {
        var items = new List<ACLItem>(entity.ACLObject?.ACLItems ?? new List<ACLItem>());
        foreach (var ancestor in ancestors ?? Enumerable.Empty<IACLBaseEntity>())
        {
            items.AddRange(ancestor.ACLObject?.ACLItems ?? new List<ACLItem>());
        }

        return items;
    }

    /// <summary>Gives the item the access items of its ancestors, added to its own, each once.</summary>
    public static void FillACLWithAncestor(this IACLBaseEntity entity, IEnumerable<IACLBaseEntity> ancestors)
    {
        var objectId = entity.ACLObject?.ObjectId ?? (entity as Framework.Entities.Interfaces.IIdEntity)?.Id.ToString();
        entity.ACLObject = new ACLObject { ObjectId = objectId, ACLItems = entity.CombineACLItems(ancestors) };
        entity.DistinctAclItems();
    }

    /// <summary>Keeps one access item per object and access type.</summary>
    public static void DistinctAclItems(this IACLBaseEntity entity)
    {
        if (entity.ACLObject?.ACLItems == null)
        {
            return;
        }

        entity.ACLObject.ACLItems = entity.ACLObject.ACLItems
            .GroupBy(x => new { x.AccessType, x.ObjectType, x.ObjectId, x.ObjectCode })
            .Select(g => g.First()).ToList();
    }
}
