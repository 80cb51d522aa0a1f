using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.DB;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// Persists links between files and folders; all query and save behaviour comes from the shared
/// file-management base repository.
/// </summary>
public class NodeRelationsRepository : FileMngBaseRepository<NodeRelationsEntity>, INodeRelationsRepository
{
    public NodeRelationsRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver)
        : base(dbContext, dbConnectionStringResolver)
    {
    }
}
