/*
 * Filters for listing files: everything NodeQueryModel has, adding nothing.
 */
namespace GALREVAN.FileManagementService.Models;

public class FileQueryModel : NodeQueryModel
{
}
