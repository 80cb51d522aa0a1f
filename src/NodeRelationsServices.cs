/*
 * Forms a thin service layer for node relations in which each method forwards to the injected
 * repository. The single-entity AddAsync wraps its argument in an array and reuses the batch
 * overload. The ListByNodeAsync overload without a relation type passes null, so relations of
 * every type come back.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business;

using GALREVAN.FileManagementService.Models;

public partial class NodeRelationsService : INodeRelationsService
{
    private readonly INodeRelationsRepository _nodeRelationsRepository;

    public NodeRelationsService(INodeRelationsRepository nodeRelationsRepository)
    {
        _nodeRelationsRepository = nodeRelationsRepository;
    }

    public Task<Pagination<NodeRelationsEntity>> GetAllAsync(Guid applicationId, NodeRelationQuery model)
    {
        return _nodeRelationsRepository.GetAllAsync(applicationId, model);
    }

    public Task<IEnumerable<NodeRelationsEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId)
    {
        // The null relation type disables the type filter, but the repository still caps the
        // result at 100 relations.
        return _nodeRelationsRepository.ListByNodeAsync(applicationId, nodeId, null);
    }

    public Task<IEnumerable<NodeRelationsEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, string relationType)
    {
        return _nodeRelationsRepository.ListByNodeAsync(applicationId, nodeId, relationType);
    }

    public async Task<NodeRelationsEntity> AddAsync(Guid applicationId, Guid nodeId, NodeRelationsEntity nodeRelationsEntity)
    {
        // Returns the entity that was passed in after the repository has filled in its Id,
        // ApplicationId, NodeId and creation date. FirstOrDefault yields null only if the batch
        // comes back empty.
        return (await AddAsync(applicationId, nodeId, new[] { nodeRelationsEntity })).FirstOrDefault();
    }

    public Task<IEnumerable<NodeRelationsEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities)
    {
        return _nodeRelationsRepository.AddAsync(applicationId, nodeId, nodeRelationsEntities);
    }

    public Task<IEnumerable<NodeRelationsEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities)
    {
        return _nodeRelationsRepository.SaveAsync(applicationId, nodeId, nodeRelationsEntities);
    }

    public Task<IEnumerable<NodeRelationsEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeRelationIds)
    {
        return _nodeRelationsRepository.DeleteAsync(applicationId, nodeId, nodeRelationIds);
    }
}
