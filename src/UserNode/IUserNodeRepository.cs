/*
 * Declares saving and lookup of NodeUserEntity records, each scoped by the application id passed
 * alongside.
 */
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.UserNode
{
    public interface IUserNodeRepository
    {
        Task<NodeUserEntity> SaveAsync(Guid applicationId, NodeUserEntity nodeUserEntity);
        Task<NodeUserEntity> FindAsync(Guid applicationId, Guid userId);
    }
}
