/*
 * Links a primary object to another object by string id and code, unlike the Guid ids of node
 * rows. It also carries the link's type and code, an order, a main-relation flag, a status, a
 * publishing window and related objects as JSON text.
 */
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>A relation between a primary object and another object, both named by id.</summary>
public class ObjectRelationEntity : AggregateRoot
{
    public string PrimaryId { get; set; }

    public string PrimaryCode { get; set; }

    public string ObjectId { get; set; }

    public string ObjectCode { get; set; }

    public string Type { get; set; }

    public string Code { get; set; }

    public string Description { get; set; }

    public int? Order { get; set; }

    public bool? IsMainRelation { get; set; }

    public string Status { get; set; }

    public bool? IsPublish { get; set; }

    public DateTime? PublishOnDate { get; set; }

    public DateTime? PublishStartDate { get; set; }

    public DateTime? PublishEndDate { get; set; }

    public string RelatedObjsJson { get; set; }
}
