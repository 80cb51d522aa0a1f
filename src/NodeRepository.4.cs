namespace GALREVAN.FileManagementService.Business
{
    public partial class NodeRepository : INodeRepository, IFolderRepository
    {
    }
}
