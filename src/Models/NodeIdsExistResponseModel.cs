namespace GALREVAN.FileManagementService.Models;

public class NodeIdsExistResponseModel
{
}
