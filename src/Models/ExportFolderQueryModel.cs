/*
 * Query input that holds a single Guid, Id, and nothing else.
 */
namespace GALREVAN.FileManagementService.Business.Models;

public class ExportFolderQueryModel
{
    public Guid Id { get; set; }
}
