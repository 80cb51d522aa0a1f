namespace GALREVAN.FileManagementService.Models;

public class ObjectRelationModel
{
}
