using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Data access contract for node contents. Unlike the service contract, its writes take no
    /// acting user.
    /// </summary>
    public interface INodeContentRepository
    {
        /// <summary>
        /// Get count content
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<int> GetCountAsync(Guid applicationId, NodeContentQueryModel queryModel);

        /// <summary>
        /// Get all nodeContents
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<NodeContentEntity>> GetAllAsync(Guid applicationId, NodeContentQueryModel queryModel);

        /// <summary>
        /// List all nodeContents
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> ListAllAsync(Guid applicationId, NodeContentQueryModel model);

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
        /// Find content by id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="contentId"></param>
        /// <returns></returns>
        Task<NodeContentEntity> FindAsync(Guid applicationId, Guid contentId);

        /// <summary>
        /// Find content by nodeId and id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="contentId"></param>
        /// <returns></returns>
        Task<NodeContentEntity> FindAsync(Guid applicationId, Guid nodeId, Guid contentId);

        #region Add
        /// <summary>
        /// Add content to a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentEntity"></param>
        /// <returns></returns>
        Task<NodeContentEntity> AddAsync(Guid applicationId, Guid nodeId, NodeContentEntity nodeContentEntity);

        /// <summary>
        /// Add contents to a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentEntities"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeContentEntity> nodeContentEntities);
        #endregion Add

        #region Save

        /// <summary>
        /// Save content to a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentEntities"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeContentEntity> nodeContentEntities);
        #endregion
        #region Delete

        /// <summary>
        /// Delete contents by contentIds
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeContentIds"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeContentEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeContentIds);
        #endregion Delete
    }
}
