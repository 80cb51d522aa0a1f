namespace GALREVAN.FileManagementService.Business;

/// <summary>Cache keys of nodes: per application, per node and per type.</summary>
public interface INodeCacheKeyBuilder
{
    string BuildCacheKey(Guid applicationId);

    string BuildCacheKey(Guid applicationId, Guid nodeId);

    string BuildCacheKey(Guid applicationId, string type);
}
