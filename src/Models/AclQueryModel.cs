namespace GALREVAN.FileManagementService.Models;

public class AclQueryModel
{
}
