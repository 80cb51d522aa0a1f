/*
 * A paging request plus an optional node id and content type.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Models;

public class NodeContentQueryModel : PaginationRequest
{
    public Guid? NodeId { get; set; }

    public string ContentType { get; set; }
}
