/*
 * The node row itself: it adds nothing to NodeBaseEntity's columns.
 */
namespace GALREVAN.FileManagementService.Entities;

public class NodeEntity : NodeBaseEntity
{
}
