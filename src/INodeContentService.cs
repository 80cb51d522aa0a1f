using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Service contract for node contents; its add and save calls take the acting user, which the
    /// repository calls do not.
    /// </summary>
    public interface INodeContentService
    {
        /// <summary>
        /// Get count content
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<int> GetCountAsync(Guid applicationId, NodeContentQueryModel model);

        /// <summary>
        /// Get all
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<Pagination<NodeContentEntity>> GetAllAsync(Guid applicationId, NodeContentQueryModel model);

        /// <summary>
        /// List all
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> ListAllAsync(Guid applicationId, NodeContentQueryModel queryModel);

        /// <summary>
        /// List contents by node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId);

        /// <summary>
        /// List contents by node with content type filter
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, string contentType);

        /// <summary>
        /// Find content by nodeId and id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="contentId"></param>
        /// <returns></returns>
        Task<NodeContentEntity> FindAsync(Guid applicationId, Guid nodeId, Guid contentId);

        /// <summary>
        /// Add content to a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentEntity"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<NodeContentEntity> AddAsync(Guid applicationId, Guid nodeId, NodeContentEntity nodeContentEntity, RequestUser actor);

        /// <summary>
        /// Add contents to a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentEntities"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeContentEntity> nodeContentEntities, RequestUser actor);

        /// <summary>
        /// Save content to a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentEntities"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeContentEntity> nodeContentEntities, RequestUser actor);

        /// <summary>
        /// Delete contents by contentIds
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentIds"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeContentIds);
    }
}
