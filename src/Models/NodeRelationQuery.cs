namespace GALREVAN.FileManagementService.Models;

public class NodeRelationQuery
{
}
