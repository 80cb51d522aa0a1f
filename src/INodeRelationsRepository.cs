namespace GALREVAN.FileManagementService.Business;

public interface INodeRelationsRepository
{
}
