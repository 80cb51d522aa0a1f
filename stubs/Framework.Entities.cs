// Stand-in for the maker's shared library GALREVAN.Framework.Entities (entity bases, access lists,
// labels) and GALREVAN.Framework.DB.SeedWork, written from their callers in src/.
using GALREVAN.Framework.DB.SeedWork;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Interfaces;

namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IIdEntity
    {
        Guid Id { get; set; }
    }

    public interface IOwnerEntity
    {
        Guid? OwnerId { get; set; }
    }

    public interface ICompletePathEntity : IIdEntity
    {
        string CompletePath { get; set; }
    }

    public interface ICompleteNameEntity
    {
        string Name { get; set; }

        string CompleteName { get; set; }
    }

    public interface ICompleteCodeEntity
    {
        string Code { get; set; }

        string CompleteCode { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Enums
{
    /// <summary>Access rights, numbered as the access-list SQL compares them: manage is 127 or 31, edit is 15, 31 or 127.</summary>
    public enum AccessType
    {
        All = 127,
        Full = 127,
        FullControlAndInherit = 31,
        ModifyAndInherit = 15,
        DeleteAndInherit = 9,
        MoveAndInherit = 5,
        View = 1,
    }

    public enum ObjectType
    {
        User = 0,
        Role = 1,
    }
}

namespace GALREVAN.Framework.DB.SeedWork
{
    public interface IAggregateRoot
    {
    }

    public interface IUnitOfWork : IDisposable
    {
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public interface IRepository<T> where T : IAggregateRoot
    {
        IUnitOfWork UnitOfWork { get; }
    }
}

namespace GALREVAN.Framework.Entities
{
    public abstract class BaseEntity
    {
        public Guid ApplicationId { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime? CreatedOnDate { get; set; }

        public Guid? LastModifiedByUserId { get; set; }

        public DateTime? LastModifiedOnDate { get; set; }

        public virtual void CreateTracking(Guid? userId)
        {
            CreatedByUserId = userId;
            CreatedOnDate = DateTime.UtcNow;
        }

        public virtual void UpdateTracking(Guid? userId)
        {
            LastModifiedByUserId = userId;
            LastModifiedOnDate = DateTime.UtcNow;
        }
    }

    /// <summary>Two entities of one type with the same (set) Id are equal, however they were read.</summary>
    public class BaseIdEntity : BaseEntity, IIdEntity
    {
        [System.ComponentModel.DataAnnotations.Key]
        public Guid Id { get; set; }

        public override bool Equals(object obj) =>
            ReferenceEquals(this, obj) || (obj is BaseIdEntity other && other.GetType() == GetType() && Id != Guid.Empty && other.Id == Id);

        public override int GetHashCode() => Id == Guid.Empty ? base.GetHashCode() : Id.GetHashCode();
    }

    public abstract class AggregateRoot : BaseIdEntity, IAggregateRoot
    {
    }

    public class ACLItem
    {
        public ACLItem()
        {
        }

        public ACLItem(string objectId, string objectCode, ObjectType objectType, AccessType accessType)
        {
            ObjectId = objectId;
            ObjectCode = objectCode;
            ObjectType = objectType;
            AccessType = accessType;
        }

        public string ObjectId { get; set; }

        public string ObjectCode { get; set; }

        public string ObjectName { get; set; }

        public ObjectType ObjectType { get; set; }

        public AccessType AccessType { get; set; }
    }

    public class ACLObject
    {
        public string ObjectId { get; set; }

        public List<ACLItem> ACLItems { get; set; } = new List<ACLItem>();
    }

    /// <summary>A label; two labels with the same fields are equal.</summary>
    public record LabelsObj
    {
        public string ObjectId { get; set; }

        public string ObjectCode { get; set; }

        public string ObjectName { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Utils
{
    public static class ACLUtils
    {
        /// <summary>Both lists as one, each access item once.</summary>
        public static List<ACLItem> CombineACLItems(IEnumerable<ACLItem> first, IEnumerable<ACLItem> second)
        {
            return (first ?? Enumerable.Empty<ACLItem>()).Concat(second ?? Enumerable.Empty<ACLItem>())
                .GroupBy(x => new { x.AccessType, x.ObjectType, x.ObjectId, x.ObjectCode })
                .Select(g => g.First()).ToList();
        }
    }
}

namespace GALREVAN.Framework.Constants
{
    public static class UserConstants
    {
        /// <summary>The administrator's user id, owner of the nodes the library makes for itself.</summary>
        public static readonly Guid AdministratorId = new Guid("00000000-0000-0000-0000-000000000001");
    }
}
