/*
 * A paging request plus an optional node id and relation type.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Models;

public class NodeRelationQuery : PaginationRequest
{
    public Guid? NodeId { get; set; }

    public string RelationType { get; set; }
}
