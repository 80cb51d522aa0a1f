namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// "fms-node:{app}" for an application, "fms-node:{app}:id:{node}" for a node and
/// "fms-node:{app}:type:{type}" for a type, so the three kinds never share a key.
/// </summary>
public class NodeCacheKeyBuilder : INodeCacheKeyBuilder
{
    private const string Prefix = "fms-node";

    public string BuildCacheKey(Guid applicationId) => $"{Prefix}:{applicationId}";

    public string BuildCacheKey(Guid applicationId, Guid nodeId) => $"{Prefix}:{applicationId}:id:{nodeId}";

    public string BuildCacheKey(Guid applicationId, string type) => $"{Prefix}:{applicationId}:type:{type}";
}
