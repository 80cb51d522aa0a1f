/*
 * Declares the relation columns a node row carries: one typed object, optional ids of specific
 * related records, two generic related objects each with its own type string, and lists of related
 * object ids and role codes. NodeBaseEntity implements it and keeps those two lists as JSON text
 * columns.
 */
namespace GALREVAN.FileManagementService.Entities;

/// <summary>What a node is related to: one object, typed related ids, and related roles.</summary>
public interface INodeRelationBase
{
    Guid? ObjectId { get; set; }

    string ObjectType { get; set; }

    Guid? RelatedBaseCategory { get; set; }

    Guid? RelatedFondId { get; set; }

    Guid? RelatedArchiveTypeId { get; set; }

    Guid? RelatedRecordCollectionId { get; set; }

    Guid? RelatedRecordId { get; set; }

    Guid? RelatedProjectId { get; set; }

    Guid? RelatedTaskId { get; set; }

    Guid? RelatedRespartnerId { get; set; }

    Guid? RelatedObject1 { get; set; }

    string RelatedObject1Type { get; set; }

    Guid? RelatedObject2 { get; set; }

    string RelatedObject2Type { get; set; }

    List<string> RelatedObjectIdList { get; set; }

    List<string> RelatedRoleCodeObjects { get; set; }
}
