/*
 * Declares an asynchronous hook that receives an application id, the node as it was and as
 * updated, the acting user, and a settable Order.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeAfterSavedInterceptor
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }
}
