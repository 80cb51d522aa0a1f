/*
 * Hook contract given a deleted node entity, the application id and the actor, with a read-only
 * Order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors
{
    public interface INodeAfterDeletedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor);
    }
}
