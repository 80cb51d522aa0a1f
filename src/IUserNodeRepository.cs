/*
 * Saves and looks up a NodeUserEntity for each application, finding it by the user's id.
 */
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business
{
    public interface IUserNodeRepository
    {
        Task<NodeUserEntity> SaveAsync(Guid applicationId, NodeUserEntity nodeUserEntity);

        Task<NodeUserEntity> FindAsync(Guid applicationId, Guid userId);
    }
}
