using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Contract for links between nodes; every call is scoped by application id and, except the
    /// paged query, by the owning node id.
    /// </summary>
    public interface INodeRelationsService
    {
        /// <summary>
        /// Paged query over relations, filtered by the query model instead of by one node.
        /// </summary>
        Task<Pagination<NodeRelationsEntity>> GetAllAsync(Guid applicationId, NodeRelationQuery model);

        /// <summary>
        /// Get file relation ships by file id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeRelationsEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId);

        /// <summary>
        /// Get file relation ships by file id and type
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="relationType"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeRelationsEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, string relationType);

        /// <summary>
        /// Save file relations
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeRelationsEntity"></param>
        /// <returns></returns>
        Task<NodeRelationsEntity> AddAsync(Guid applicationId, Guid nodeId, NodeRelationsEntity nodeRelationsEntity);

        /// <summary>
        /// Save file relations
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeRelationsEntities"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeRelationsEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities);

        /// <summary>
        /// Save file relations
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeRelationsEntities"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeRelationsEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities);

        /// <summary>
        /// Delete file relations
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="nodeRelationIds"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeRelationsEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeRelationIds);
    }
}
