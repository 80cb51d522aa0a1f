/*
 * Declares storage of node relation rows, always scoped to one application. It offers a paged
 * query, a list by node and relation type, and add, save and delete for one node, each returning a
 * sequence of NodeRelationsEntity.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business;

public interface INodeRelationsRepository
{
    Task<Pagination<NodeRelationsEntity>> GetAllAsync(Guid applicationId, NodeRelationQuery queryModel);

    Task<IEnumerable<NodeRelationsEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, string relationType);

    Task<IEnumerable<NodeRelationsEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities);

    /// <summary>Adds the relations with a new id and updates those whose id exists.</summary>
    Task<IEnumerable<NodeRelationsEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities);

    /// <summary>
    /// Takes relation ids rather than entities, yet still returns entities.
    /// </summary>
    Task<IEnumerable<NodeRelationsEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeRelationIds);
}
