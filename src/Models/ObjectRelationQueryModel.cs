/*
 * A paging request plus lists of primary and object ids, a relation type, a publish flag, and
 * From/To pairs for the start, end and publish-on dates. All are nullable, so any of them may be
 * left unset.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Models;

public class ObjectRelationQueryModel : PaginationRequest
{
    public List<string> PrimaryIds { get; set; }

    public List<string> ObjectIds { get; set; }

    public string Type { get; set; }

    public bool? IsPublish { get; set; }

    public DateTime? PublishStartDateFrom { get; set; }

    public DateTime? PublishStartDateTo { get; set; }

    public DateTime? PublishEndDateFrom { get; set; }

    public DateTime? PublishEndDateTo { get; set; }

    public DateTime? PublishOnDateFrom { get; set; }

    public DateTime? PublishOnDateTo { get; set; }
}
