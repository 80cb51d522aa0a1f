using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// The access items of nodes, one row each. A node is viewable by an item for one of the users or
/// roles, editable when that item's AccessType is 15, 31 or 127, manageable when it is 31 or 127.
/// The connection GetConnection returns is the context's own and is not disposed here: a disposed
/// SqlConnection forgets its connection string, and the context could not open it again.
/// </summary>
public class ACLItemRepository : FileMngBaseRepository<ACLItemEntity>, IACLItemRepository
{
    private static readonly AccessType[] EditableAccessTypes = { AccessType.ModifyAndInherit, AccessType.FullControlAndInherit, AccessType.All };
    private static readonly AccessType[] ManageAccessTypes = { AccessType.FullControlAndInherit, AccessType.All };

    public ACLItemRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver)
        : base(dbContext, dbConnectionStringResolver)
    {
    }

    #region Read methods

    public Task<IEnumerable<ACLItemEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId) =>
        ListAllAsync(applicationId, new AclQueryModel { NodeIds = new[] { nodeId } });

    public async Task<IEnumerable<ACLItemEntity>> ListAllAsync(Guid applicationId, AclQueryModel model) =>
        await Query(applicationId, model).OrderBy(x => x.NodeId).ThenBy(x => x.ObjectType).ThenBy(x => x.ObjectId).ToListAsync();

    public async Task<IEnumerable<Guid>> ListNodeIdsAsync(Guid applicationId, AclQueryModel model) =>
        await Query(applicationId, model).Select(x => x.NodeId).Distinct().ToListAsync();

    /// <summary>
    /// A condition on the access-item table: the application's items for one of the users or roles
    /// (matched on ObjectId or ObjectCode). With neither users nor roles it matches nothing.
    /// </summary>
    public string BuildListViewableNodesQueryString(Guid applicationId, IEnumerable<string> queryUsers, IEnumerable<string> queryRoles,
        Dictionary<string, object> conditionParameters)
    {
        var principals = new[]
        {
            BuildPrincipalsCondition(queryUsers, ObjectType.User, conditionParameters),
            BuildPrincipalsCondition(queryRoles, ObjectType.Role, conditionParameters),
        }.Where(x => x != null).ToList();
        conditionParameters["@AclApplicationId"] = applicationId;
        return $"[{nameof(ACLItemEntity.ApplicationId)}] = @AclApplicationId AND ({(principals.Any() ? string.Join(" OR ", principals) : "1 = 0")})";
    }

    public Task<IEnumerable<Guid>> ListViewableNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers, IEnumerable<string> queryRoles) =>
        ListViewableNodeIdsAsync(applicationId, queryUsers, queryRoles, new Dictionary<string, object>());

    public Task<IEnumerable<Guid>> ListViewableNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers, IEnumerable<string> queryRoles,
        Dictionary<string, object> conditionParameters) =>
        ListNodeIdsAsync(applicationId, queryUsers, queryRoles, conditionParameters ?? new Dictionary<string, object>(), null);

    public Task<IEnumerable<Guid>> ListEditableNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers, IEnumerable<string> queryRoles) =>
        ListNodeIdsAsync(applicationId, queryUsers, queryRoles, new Dictionary<string, object>(), EditableAccessTypes);

    public Task<IEnumerable<Guid>> ListManageNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers, IEnumerable<string> queryRoles) =>
        ListNodeIdsAsync(applicationId, queryUsers, queryRoles, new Dictionary<string, object>(), ManageAccessTypes);

    #endregion

    #region Write methods

    /// <summary>Replaces the access items of the nodes the given items belong to.</summary>
    public Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, IEnumerable<ACLItemEntity> aclItems) =>
        UpsertAsync(applicationId, aclItems, aclItems?.Select(x => x.NodeId).Distinct());

    /// <summary>Replaces the node's access items with the given ones; an empty list removes them all.</summary>
    public Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<ACLItemEntity> aclItems)
    {
        var items = aclItems?.ToList() ?? new List<ACLItemEntity>();
        items.ForEach(x => x.NodeId = nodeId);
        return UpsertAsync(applicationId, items, new[] { nodeId });
    }

    /// <summary>Adds the items, or updates those whose Id is already stored; other items stay.</summary>
    public Task<IEnumerable<ACLItemEntity>> CreateOrUpdateAsync(Guid applicationId, IEnumerable<ACLItemEntity> aclItems) =>
        UpsertAsync(applicationId, aclItems, Array.Empty<Guid>());

    public Task DeleteByNodesAsync(Guid applicationId, IEnumerable<Guid> nodeIds) =>
        UpsertAsync(applicationId, null, nodeIds);

    #endregion

    #region Helpers

    private IQueryable<ACLItemEntity> Query(Guid applicationId, AclQueryModel model)
    {
        ChangeDatabase(applicationId);
        var query = qc.ACLItemEntities.AsNoTracking().Where(x => x.ApplicationId == applicationId);
        if (model?.NodeIds != null && model.NodeIds.Any())
        {
            var nodeIds = model.NodeIds.ToList();
            query = query.Where(x => nodeIds.Contains(x.NodeId));
        }

        if (model?.ObjectIds != null && model.ObjectIds.Any())
        {
            var objectIds = model.ObjectIds.ToList();
            query = query.Where(x => objectIds.Contains(x.ObjectId) || objectIds.Contains(x.ObjectCode));
        }

        if (model?.ObjectType != null)
        {
            var objectType = model.ObjectType.Value;
            query = query.Where(x => x.ObjectType == objectType);
        }

        if (model?.AccessTypes != null && model.AccessTypes.Any())
        {
            var accessTypes = model.AccessTypes.ToList();
            query = query.Where(x => accessTypes.Contains(x.AccessType));
        }

        return query;
    }

    private async Task<IEnumerable<Guid>> ListNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers, IEnumerable<string> queryRoles,
        Dictionary<string, object> conditionParameters, IEnumerable<AccessType> accessTypes)
    {
        var condition = BuildListViewableNodesQueryString(applicationId, queryUsers, queryRoles, conditionParameters);
        if (accessTypes != null)
        {
            // Enum values, not input: written into the text as numbers.
            condition += $" AND [{nameof(ACLItemEntity.AccessType)}] IN ({string.Join(",", accessTypes.Select(x => (int)x))})";
        }

        var conn = GetConnection(applicationId);
        return await conn.QueryAsync<Guid>(
            $"SELECT DISTINCT [{nameof(ACLItemEntity.NodeId)}] FROM [{AclItemEntityTableName}] WHERE {condition}",
            new DynamicParameters(conditionParameters));
    }

    /// <summary>
    /// "([ObjectType] = t AND ([ObjectId] IN (..) OR [ObjectCode] IN (..)))" with one parameter per
    /// id, or null without ids. Parameter names are numbered by the dictionary's size, so several
    /// calls on one dictionary don't reuse a name.
    /// </summary>
    private static string BuildPrincipalsCondition(IEnumerable<string> ids, ObjectType objectType, Dictionary<string, object> conditionParameters)
    {
        var names = new List<string>();
        foreach (var id in ids?.Where(x => x != null) ?? Enumerable.Empty<string>())
        {
            var name = $"@Acl{objectType}{conditionParameters.Count}";
            conditionParameters.Add(name, id);
            names.Add(name);
        }

        if (!names.Any())
        {
            return null;
        }

        var list = string.Join(",", names);
        return $"([{nameof(ACLItemEntity.ObjectType)}] = {(int)objectType} AND " +
               $"([{nameof(ACLItemEntity.ObjectId)}] IN ({list}) OR [{nameof(ACLItemEntity.ObjectCode)}] IN ({list})))";
    }

    /// <summary>
    /// Adds the items or updates those stored under their Id, and removes the other items of the
    /// replaced nodes, in one SaveChanges.
    /// </summary>
    private async Task<IEnumerable<ACLItemEntity>> UpsertAsync(Guid applicationId, IEnumerable<ACLItemEntity> aclItems, IEnumerable<Guid> replacedNodeIds)
    {
        var items = aclItems?.ToList() ?? new List<ACLItemEntity>();
        var nodeIds = replacedNodeIds?.ToList() ?? new List<Guid>();
        foreach (var item in items)
        {
            item.ApplicationId = applicationId;
            item.Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id;
        }

        var ids = items.Select(x => x.Id).ToList();
        ChangeDatabase(applicationId);
        var existing = await qc.ACLItemEntities
            .Where(x => x.ApplicationId == applicationId && (ids.Contains(x.Id) || nodeIds.Contains(x.NodeId)))
            .ToListAsync();
        qc.ACLItemEntities.RemoveRange(existing.Where(x => !ids.Contains(x.Id)));
        foreach (var item in items)
        {
            var stored = existing.FirstOrDefault(x => x.Id == item.Id);
            if (stored == null)
            {
                qc.ACLItemEntities.Add(item);
            }
            else if (!ReferenceEquals(stored, item))
            {
                qc.Entry(stored).CurrentValues.SetValues(item);
            }
        }

        await qc.SaveChangesAsync();
        return items;
    }

    #endregion
}
