/*
 * Hook contract given a node about to be deleted, its application id and the actor, with a
 * read-only Order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors
{
    public interface INodeBeforeDeletedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, NodeEntity node, RequestUser actor);
    }
}
