/*
 * Declares an asynchronous hook with the same members as the after-saved one: an Intercept taking
 * both node states and the actor, plus Order.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeBeforeSavedInterceptor
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }
}
