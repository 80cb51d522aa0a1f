/*
 * Carries node-list filters on top of PaginationRequest's paging, sort, id and text-search fields.
 * The filters cover codes, types, labels, flags, owner, statuses, date ranges, workflow states,
 * related roles, user and role lists, metadata field filters and a relation query.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.FileManagementService.Models;

/// <summary>The filters a node list takes; each one that is set narrows the list.</summary>
public class NodeBaseQueryModel : PaginationRequest, IListMetadataFilterQuery
{
    public IEnumerable<string> Codes { get; set; }

    public List<string> Types { get; set; }

    public bool IncludeFile { get; set; }

    public IEnumerable<string> Labels { get; set; }

    /// <summary>
    /// Nullable flags let "not given" differ from false; the plain bools in this class default to
    /// false when absent.
    /// </summary>
    public bool? IsPublish { get; set; }

    public bool? IsSearchable { get; set; }

    public Guid? OwnerId { get; set; }

    public IEnumerable<string> StatusList { get; set; }

    public DateTime? LastModifiedDateFrom { get; set; }

    public DateTime? LastModifiedDateTo { get; set; }

    public DateTime? CreatedOnDateFrom { get; set; }

    public DateTime? CreatedOnDateTo { get; set; }

    public DateTime? PublishDateFrom { get; set; }

    public DateTime? PublishDateTo { get; set; }

    public IEnumerable<string> WorkflowState { get; set; }

    public IEnumerable<string> RelatedRoles { get; set; }

    public bool IncludeEditableOnly { get; set; }

    public bool IncludeManageOnly { get; set; }

    public IEnumerable<string> Users { get; set; }

    public IEnumerable<string> Roles { get; set; }

    public bool IncludeEmptyACL { get; set; }

    public List<MetadataFilterQuery> MetaDataQueries { get; set; }

    public RelationQueryModel RelationQuery { get; set; }
}
