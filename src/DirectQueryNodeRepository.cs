using Dapper;
using Hangfire;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Utils;
using GALREVAN.Framework.Hangfire;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// Reads nodes straight from the database with the query builders of NodeBaseRepository: the
/// matching ids are selected and sorted first, then the page of nodes is loaded by id (through
/// the cache unless asked otherwise).
/// </summary>
public class DirectQueryNodeRepository : NodeBaseRepository, INodeRepository, IFolderRepository
{
    protected class NodeIdRow
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public Guid? ParentId { get; set; }
    }

    public DirectQueryNodeRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver,
        ICacheService cacheService, INodeCacheKeyBuilder nodeCacheKeyBuilder, IMetadataFactory metadataFactory,
        IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository)
        : base(dbContext, dbConnectionStringResolver, cacheService, nodeCacheKeyBuilder, metadataFactory, aclItemRepository, metadataRepository)
    {
    }

    #region Read methods
    public virtual async Task<IEnumerable<NodeIdsExistResponseModel>> IsNodeIdsExistAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
    {
        var existing = (await ListByIdsAsync(applicationId, nodeIds)).Select(x => x.Id).ToHashSet();
        return nodeIds.Select(x => new NodeIdsExistResponseModel { Id = x, IsExist = existing.Contains(x) }).ToList();
    }

    public virtual Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj, NodeQueryModel queryModel)
    {
        queryModel ??= new NodeQueryModel();
        queryModel.ParentId = parentId;
        queryModel.NodeTypeObj = nodeTypeObj;
        queryModel.IncludeFile = true;
        queryModel.GetRecursive = false;
        return ListAllAsync(applicationId, queryModel);
    }

    public virtual Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj)
    {
        return ListByParentAsync(applicationId, parentId, nodeTypeObj, new NodeQueryModel { PageSize = 100 });
    }

    public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId, NodeQueryModel queryModel)
    {
        var parameters = new Dictionary<string, object> { ["@RelatedObjectId"] = relatedObjectId.ToString() };
        var rows = await ListMatchingIdsAsync(applicationId, WithRecursion(queryModel),
            $" AND n.[{nameof(NodeEntity.RelatedObjectIds)}] LIKE '%' + @RelatedObjectId + '%' ", parameters);
        return await LoadPageAsync(applicationId, rows, queryModel, false);
    }

    public virtual Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId)
    {
        return ListFoldersByRelatedObjectId(applicationId, relatedObjectId, new NodeQueryModel { PageSize = 100 });
    }

    public virtual async Task<IEnumerable<NodeEntity>> ListNodesByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes, NodeQueryModel query)
    {
        if (roleCodes == null || !roleCodes.Any())
        {
            return new List<NodeEntity>();
        }

        query = WithRecursion(query);
        query.RelatedRoles = roleCodes;
        return await ListAllAsync(applicationId, query);
    }

    public virtual Task<IEnumerable<NodeEntity>> ListNodesByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes)
    {
        return ListNodesByRelatedRolesAsync(applicationId, roleCodes, new NodeQueryModel { PageSize = 100 });
    }

    public virtual Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(Guid applicationId, Guid ownerId, NodeQueryModel query)
    {
        query = WithRecursion(query);
        query.OwnerId = ownerId;
        return ListAllAsync(applicationId, query);
    }

    public virtual Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(Guid applicationId, Guid ownerId)
    {
        return ListFoldersByOwnerAsync(applicationId, ownerId, new NodeQueryModel { PageSize = 100 });
    }

    public virtual async Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, NodeQueryModel query)
    {
        var rows = await ListMatchingIdsAsync(applicationId, query);
        return Page(rows, query).Select(x => new BaseIdEntity { Id = x.Id, ApplicationId = x.ApplicationId }).ToList();
    }

    public virtual Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel)
    {
        return ListAllAsync(applicationId, queryModel, false);
    }

    public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel, bool ignoreCache)
    {
        var rows = await ListMatchingIdsAsync(applicationId, queryModel);
        return await LoadPageAsync(applicationId, rows, queryModel, ignoreCache);
    }

    public virtual async Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel queryModel)
    {
        var rows = await ListMatchingIdsAsync(applicationId, queryModel);
        var nodes = await LoadPageAsync(applicationId, rows, queryModel, false);
        return new Pagination<NodeEntity>(nodes, rows.Count, queryModel.CurrentPage.Value, queryModel.PageSize.Value);
    }

    public virtual async Task<int> GetCountAsync(Guid applicationId, NodeQueryModel queryModel)
    {
        return (await ListMatchingIdsAsync(applicationId, queryModel)).Count;
    }

    public virtual Task<bool> ContainsChild(Guid applicationId, Guid parentNodeId)
    {
        return ContainsChild(applicationId, null, parentNodeId);
    }

    public virtual async Task<bool> ContainsChild(Guid applicationId, string type, Guid parentNodeId)
    {
        var sql = $"SELECT COUNT(1) FROM [{NodeEntityTableName}] WHERE [ApplicationId] = @applicationId AND [ParentId] = @parentNodeId AND [IsDeleted] = 0";
        if (!string.IsNullOrEmpty(type))
        {
            sql += " AND [Type] = @type";
        }

        using var conn = GetConnection(applicationId);
        return await conn.ExecuteScalarAsync<int>(sql, new { applicationId, parentNodeId, type }) > 0;
    }

    /// <summary>The nodes of the child's complete path, the child included, outermost first.</summary>
    public virtual Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? childNodeId)
    {
        return GetAncestors(applicationId, childNodeId, false);
    }

    public virtual async Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? childNodeId, bool isLoop)
    {
        if (childNodeId == null)
        {
            return null;
        }

        var child = await FindAsync(applicationId, childNodeId.Value, isLoop);
        return child == null ? null : await GetAncestors(applicationId, child, isLoop);
    }

    /// <summary>
    /// With isLoop the parents are followed one by one from the database; otherwise the ids of
    /// the node's complete path are loaded.
    /// </summary>
    public virtual async Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, NodeEntity node, bool isLoop)
    {
        var ancestors = new List<NodeEntity>();
        if (isLoop)
        {
            for (var current = node; current != null && ancestors.All(x => x.Id != current.Id);)
            {
                ancestors.Insert(0, current);
                current = current.ParentId.HasValue ? await FindAsync(applicationId, current.ParentId.Value, true) : null;
            }

            return ancestors;
        }

        var ids = (node.CompletePath ?? node.Id.ToString()).Split('/').Select(GuidUtils.Parse).Where(x => x.HasValue).Select(x => x.Value).ToList();
        var nodes = await ListByIdsAsync(applicationId, ids);
        return nodes.OrderBy(x => ids.IndexOf(x.Id)).ToList();
    }

    public virtual async Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, string type, Guid? childNodeId)
    {
        return (await GetAncestors(applicationId, childNodeId))?.Where(x => string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The nodes under the parent at any depth, the parent left out.</summary>
    public virtual Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, Guid? parentFolderId)
    {
        return GetDescendants(applicationId, null, parentFolderId);
    }

    public virtual async Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, string type, Guid? parentFolderId)
    {
        var parent = parentFolderId.HasValue ? await FindAsync(applicationId, parentFolderId.Value) : null;
        if (parent == null)
        {
            return null;
        }

        var sql = $"SELECT [Id] FROM [{NodeEntityTableName}] WHERE [ApplicationId] = @applicationId AND [IsDeleted] = 0 AND [CompletePath] LIKE @path";
        if (!string.IsNullOrEmpty(type))
        {
            sql += " AND [Type] = @type";
        }

        using var conn = GetConnection(applicationId);
        var ids = await conn.QueryAsync<Guid>(sql, new { applicationId, path = parent.CompletePath + "/%", type });
        return await ListByIdsAsync(applicationId, ids.ToList());
    }
    #endregion

    #region Write methods
    public virtual async Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity nodeInfo, Guid actorId)
    {
        return (await SaveAsync(applicationId, new[] { nodeInfo }, actorId)).FirstOrDefault();
    }

    public virtual Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid? actorId)
    {
        return SaveAsync(applicationId, nodes, true, true, actorId);
    }

    public override Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool loopUpdateCompletePath, bool refreshCache, Guid? actorId)
    {
        // The nodes are attached anew, so no earlier copy may stay tracked.
        qc.ChangeTracker.Clear();
        return base.SaveAsync(applicationId, nodes, loopUpdateCompletePath, refreshCache, actorId);
    }

    public virtual Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string keywords, Guid? actorId)
    {
        return SaveFieldAsync(applicationId, nodeId, x => x.Keywords = keywords, actorId);
    }

    public virtual Task<NodeEntity> SaveDescriptionAsync(Guid applicationId, Guid nodeId, string description, Guid? actorId)
    {
        return SaveFieldAsync(applicationId, nodeId, x => x.Description = description, actorId);
    }

    public virtual Task<NodeEntity> SaveContentAsync(Guid applicationId, Guid nodeId, string content, Guid? actorId)
    {
        return SaveFieldAsync(applicationId, nodeId, x => x.Content = content, actorId);
    }

    /// <summary>An empty list removes the labels.</summary>
    public virtual Task<NodeEntity> SaveLabelsAsync(Guid applicationId, Guid nodeId, List<LabelsObj> labelsObjs, Guid? actorId)
    {
        return SaveFieldAsync(applicationId, nodeId, x => x.LabelsObjs = labelsObjs, actorId);
    }

    public virtual async Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, Guid? actorId)
    {
        var sql = $"UPDATE [{NodeEntityTableName}] SET [IsSearchable] = @isSearchable, [LastModifiedByUserId] = @actorId, [LastModifiedOnDate] = @now " +
                  "WHERE [ApplicationId] = @applicationId AND [Id] IN @nodeIds";
        int count;
        using (var conn = GetConnection(applicationId))
        {
            count = await conn.ExecuteAsync(sql, new { isSearchable, actorId, now = DateTime.UtcNow, applicationId, nodeIds });
        }

        foreach (var nodeId in nodeIds)
        {
            await InvalidCache(applicationId, nodeId);
        }

        return count;
    }

    public virtual async Task<NodeEntity> UpdatePatchInfoAsync(Guid applicationId, Guid nodeId, NodeEntity node, Guid actorId)
    {
        node.Id = nodeId;
        return (await UpdatePatchInfoAsync(applicationId, new[] { node }, actorId)).FirstOrDefault();
    }

    public virtual Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid actorId)
    {
        return UpdatePatchInfoAsync(applicationId, nodes, true, true, true, true, actorId);
    }

    /// <summary>
    /// Writes the fields the patches hold; a null field keeps the stored value. A node that does
    /// not exist yet is saved whole. The flags queue the children's access-list and path updates,
    /// pass related role codes down to the descendants and refresh the cache.
    /// </summary>
    public virtual async Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool loopUpdateChildrenAcl,
        bool loopUpdateCompletePath, bool loopUpdateChildrenRelatedRoleCodes, bool refreshCache, Guid actorId)
    {
        var updated = new List<NodeEntity>();
        var created = new List<NodeEntity>();
        var passRoleCodesDown = new List<NodeEntity>();
        var aclJobs = new List<NodeEntity>();
        var pathJobs = new List<NodeEntity>();
        qc.ChangeTracker.Clear();
        foreach (var node in nodes)
        {
            var exist = await FindAsync(applicationId, node.Id, true);
            if (exist == null)
            {
                created.Add(node);
                continue;
            }

            var moved = node.ParentId != null && node.ParentId != exist.ParentId;
            var renamed = (node.Name != null && !node.Name.Equals(exist.Name)) || (node.Code != null && !node.Code.Equals(exist.Code));
            if (moved)
            {
                exist.RelatedObjectIdList = new List<string>();
                exist.ParentId = node.ParentId;
            }

            if (renamed)
            {
                exist.Name = node.Name ?? exist.Name;
                exist.Code = node.Code ?? exist.Code;
            }

            // A moved node's chains are built from its new parent; the patch's own chains (made
            // without the stored name and code) would cut them short.
            if (moved || (renamed && node.CompleteName == null))
            {
                await FillCompletePathInfo(applicationId, exist);
            }
            else
            {
                if (node.CompletePath != null)
                    exist.CompletePath = node.CompletePath;
                if (node.CompleteName != null)
                    exist.CompleteName = node.CompleteName;
                if (node.CompleteCode != null)
                    exist.CompleteCode = node.CompleteCode;
            }
            if (node.Type != null)
                exist.Type = node.Type;
            if (node.Description != null)
                exist.Description = node.Description;
            if (node.Content != null)
                exist.Content = node.Content;
            if (node.Keywords != null)
                exist.Keywords = node.Keywords;
            if (!string.IsNullOrWhiteSpace(node.ImageUrl))
                exist.ImageUrl = node.ImageUrl;
            if (node.MappedId != null)
                exist.MappedId = node.MappedId;
            if (node.MappedPath != null)
                exist.MappedPath = node.MappedPath;
            if (!string.IsNullOrWhiteSpace(node.MetaContentType))
                exist.MetaContentType = node.MetaContentType;
            if (node.OwnerId != null)
                exist.OwnerId = node.OwnerId;
            if (node.ObjectId != null)
                exist.ObjectId = node.ObjectId;
            if (!string.IsNullOrWhiteSpace(node.ObjectType))
                exist.ObjectType = node.ObjectType;
            if (node.RelatedObjectIdList != null && node.RelatedObjectIdList.Any())
                exist.RelatedObjectIdList = node.RelatedObjectIdList;
            // The typed relation FillRelationInfo sets from ObjectType.
            if (node.RelatedBaseCategory != null)
                exist.RelatedBaseCategory = node.RelatedBaseCategory;
            if (node.RelatedFondId != null)
                exist.RelatedFondId = node.RelatedFondId;
            if (node.RelatedArchiveTypeId != null)
                exist.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
            if (node.RelatedRecordCollectionId != null)
                exist.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
            if (node.RelatedRecordId != null)
                exist.RelatedRecordId = node.RelatedRecordId;
            if (node.RelatedProjectId != null)
                exist.RelatedProjectId = node.RelatedProjectId;
            if (node.RelatedTaskId != null)
                exist.RelatedTaskId = node.RelatedTaskId;
            if (node.RelatedRespartnerId != null)
                exist.RelatedRespartnerId = node.RelatedRespartnerId;
            if (node.LabelsObjs != null)
                exist.LabelsObjs = node.LabelsObjs;
            if (node.FileMetadataObject != null)
                exist.FileMetadataObject = node.FileMetadataObject;
            if (node.MetadataObj != null)
                exist.MetadataObj = node.MetadataObj;
            if (node.MetadataContentObj != null)
                exist.MetadataContentObj = node.MetadataContentObj;
            if (node.RelatedRoleCodeObjects != null)
                exist.RelatedRoleCodeObjects = node.RelatedRoleCodeObjects;
            if (node.IsPublish != null)
                exist.IsPublish = node.IsPublish;
            if (node.IsSearchable != null)
                exist.IsSearchable = node.IsSearchable;
            if (node.StatusObj != null)
                exist.StatusObj = node.StatusObj;
            if (node.SortOrder != null)
                exist.SortOrder = node.SortOrder;

            var aclChanged = node.ACLObject != null && node.ACLObject.ACLItems != null;
            if (aclChanged)
                exist.ACLObject = node.ACLObject;

            exist.LastModifiedOnDate = DateTime.UtcNow;
            exist.LastModifiedByUserId = actorId;
            qc.NodeEntities.Update(exist);
            updated.Add(exist);

            if (aclChanged && loopUpdateChildrenAcl)
                aclJobs.Add(exist);
            if ((moved || renamed) && loopUpdateCompletePath)
                pathJobs.Add(exist);
            if (node.RelatedRoleCodeObjects != null && loopUpdateChildrenRelatedRoleCodes)
                passRoleCodesDown.Add(exist);
        }

        await qc.SaveChangesAsync();
        qc.ChangeTracker.Clear();
        await SaveAclObjectAsync(applicationId, updated);
        await SaveAllMetadataAsync(applicationId, updated);
        // Queued once the rows are stored, so the jobs read the new parent, name and access list.
        // A node's path job waits for its access-list job, which writes its descendants' whole rows.
        var aclJobIds = aclJobs.ToDictionary(x => x.Id, node => BackgroundJob.Enqueue(() => UpdateChildrenAclJob(applicationId, node.Id, actorId)));
        foreach (var node in pathJobs)
        {
            if (aclJobIds.TryGetValue(node.Id, out var aclJobId) && aclJobId != null)
                BackgroundJob.ContinueJobWith(aclJobId, () => UpdateChildrenCompletePathJob(applicationId, node.Id, actorId));
            else
                await UpdateChildrenCompletePathJobQueue(applicationId, actorId, node);
        }
        foreach (var node in passRoleCodesDown)
            await SaveDescendantsRelatedRoleCodesAsync(applicationId, node, actorId);
        // One by one, so a parent created in the same call is stored before its child's complete
        // path is built from it.
        foreach (var node in created)
        {
            updated.AddRange(await SaveAsync(applicationId, new[] { node }, loopUpdateCompletePath, refreshCache, actorId));
        }

        foreach (var item in updated)
        {
            await InvalidCache(applicationId, item.Id);
            await InvalidCache(applicationId, item.Type);
        }

        if (refreshCache)
            await InvalidCache(applicationId);
        return updated;
    }

    /// <summary>Every child takes its parent's access items beside its own, level by level.</summary>
    [DisableMultipleQueuedItemsFilter]
    public virtual async Task UpdateChildrenAclJob(Guid applicationId, Guid parentNodeId, Guid actorId)
    {
        var parent = await FindAsync(applicationId, parentNodeId, true);
        if (parent == null)
            return;
        var children = await ListByParentAsync(applicationId, parent.Id, null, new NodeQueryModel { PageSize = int.MaxValue });
        var patches = children.Select(x => new NodeEntity
        {
            Id = x.Id,
            ACLObject = new ACLObject { ObjectId = x.Id.ToString(), ACLItems = ACLUtils.CombineACLItems(x.ACLObject?.ACLItems, parent.ACLObject?.ACLItems) }
        }).ToList();
        if (!patches.Any())
            return;
        await UpdatePatchInfoAsync(applicationId, patches, false, false, false, false, actorId);
        foreach (var child in patches)
        {
            await UpdateChildrenAclJob(applicationId, child.Id, actorId);
        }
    }

    /// <summary>Soft delete: the row stays, marked as deleted.</summary>
    public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId, Guid actorId)
    {
        qc.ChangeTracker.Clear();
        return await DeleteAsync(applicationId, nodeId);
    }

    /// <summary>Makes the folder the one related to the object.</summary>
    public virtual async Task<NodeEntity> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid nodeId, Guid actorId)
    {
        var folder = await FindAsync(applicationId, nodeId, true) ?? throw new ArgumentException("Cannot update folder.");
        var patch = new NodeEntity { Id = folder.Id, ObjectId = objectId, ObjectType = objectType };
        NodeBaseExtensions.FillRelationInfo(patch);
        return (await UpdatePatchInfoAsync(applicationId, new[] { patch }, false, false, false, true, actorId)).FirstOrDefault();
    }

    /// <summary>Numbers the tree again: c_left/c_right/c_level of each node, children by sort order then name.</summary>
    public virtual async Task ReorderFolders(Guid applicationId)
    {
        ChangeDatabase(applicationId);
        qc.ChangeTracker.Clear();
        var nodes = qc.NodeEntities.Where(x => x.ApplicationId == applicationId && !x.IsDeleted).ToList();
        var ids = nodes.Select(x => x.Id).ToHashSet();
        var children = nodes.ToLookup(x => x.ParentId.HasValue && ids.Contains(x.ParentId.Value) ? x.ParentId : null);
        var counter = 0;
        void Number(NodeEntity node, int level)
        {
            node.c_left = ++counter;
            node.c_level = level;
            foreach (var child in children[node.Id].OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
                Number(child, level + 1);
            node.c_right = ++counter;
        }

        foreach (var root in children[null].OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
            Number(root, 0);
        await qc.SaveChangesAsync();
        qc.ChangeTracker.Clear();
        foreach (var node in nodes)
            await InvalidCache(applicationId, node.Id);
        await InvalidCache(applicationId);
    }
    #endregion

    #region Helpers
    /// <summary>An empty sort, or "-LastModifiedOnDate", lists folders before files, then by name.</summary>
    protected override string BuildSortExpression(PaginationRequest queryModel)
    {
        return string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate")
            ? $"-{nameof(NodeEntity.NodeType)},+{nameof(NodeEntity.Name)}"
            : QueryUtils.FormatSortInput(queryModel.Sort);
    }

    /// <summary>
    /// The ids of the matching nodes, sorted. With a parent, its children (or with GetRecursive
    /// all its descendants); without one and without GetRecursive, only the topmost matches: those
    /// whose parent does not match too.
    /// </summary>
    protected virtual async Task<List<NodeIdRow>> ListMatchingIdsAsync(Guid applicationId, NodeQueryModel query,
        string extraCondition = null, Dictionary<string, object> parameters = null)
    {
        query.PageSize ??= 20;
        query.CurrentPage ??= 1;
        parameters ??= new Dictionary<string, object>();
        var condition = BuildQueryExpression(applicationId, query, parameters) + extraCondition;
        if (query.NodeTypeObj.HasValue)
        {
            condition += $" AND n.[{nameof(NodeEntity.NodeType)}] = @NodeTypeObj ";
            parameters.TryAdd("@NodeTypeObj", query.NodeTypeObj.Value.ToString());
        }

        if (query.ParentId.HasValue && query.ParentId != Guid.Empty)
        {
            if (query.GetRecursive)
            {
                var parent = await FindAsync(applicationId, query.ParentId.Value);
                condition += $" AND n.[{nameof(NodeEntity.CompletePath)}] LIKE @ParentPath ";
                parameters.TryAdd("@ParentPath", (parent?.CompletePath ?? query.ParentId.ToString()) + "/%");
            }
            else
            {
                condition += $" AND n.[{nameof(NodeEntity.ParentId)}] = @ParentId ";
                parameters.TryAdd("@ParentId", query.ParentId.Value);
            }
        }

        var sql = $"SELECT n.[Id], n.[ApplicationId], n.[ParentId] FROM [{NodeEntityTableName}] n WHERE {condition} " +
                  $"ORDER BY {DapperDbContextExtensions.BuildOrderBy(BuildSortExpression(query))}";
        List<NodeIdRow> rows;
        using (var conn = GetConnection(applicationId))
        {
            rows = (await conn.QueryAsync<NodeIdRow>(sql, new DynamicParameters(parameters))).ToList();
        }

        if (!query.GetRecursive && (!query.ParentId.HasValue || query.ParentId == Guid.Empty))
        {
            var matched = rows.Select(x => x.Id).ToHashSet();
            rows = rows.Where(x => !x.ParentId.HasValue || !matched.Contains(x.ParentId.Value)).ToList();
        }

        return rows;
    }

    private static IEnumerable<NodeIdRow> Page(List<NodeIdRow> rows, NodeQueryModel query)
    {
        return rows.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value).Take(query.PageSize.Value);
    }

    private async Task<IEnumerable<NodeEntity>> LoadPageAsync(Guid applicationId, List<NodeIdRow> rows, NodeQueryModel query, bool ignoreCache)
    {
        var ids = Page(rows, query).Select(x => x.Id).ToList();
        if (!ids.Any())
        {
            return new List<NodeEntity>();
        }

        var nodes = await ListByIdsAsync(applicationId, ids, ignoreCache);
        return nodes.OrderBy(x => ids.IndexOf(x.Id)).ToList();
    }

    private static NodeQueryModel WithRecursion(NodeQueryModel query)
    {
        query ??= new NodeQueryModel();
        query.GetRecursive = true;
        return query;
    }

    private async Task<NodeEntity> SaveFieldAsync(Guid applicationId, Guid nodeId, Action<NodeEntity> change, Guid? actorId)
    {
        var node = await FindAsync(applicationId, nodeId, true) ?? throw new NotFoundException("NodeNotFound");
        change(node);
        return (await SaveAsync(applicationId, new[] { node }, false, false, actorId)).FirstOrDefault();
    }

    private async Task SaveDescendantsRelatedRoleCodesAsync(Guid applicationId, NodeEntity node, Guid actorId)
    {
        var descendants = await GetDescendants(applicationId, node.Id);
        var patches = descendants?.Select(x => new NodeEntity { Id = x.Id, RelatedRoleCodeObjects = node.RelatedRoleCodeObjects }).ToList();
        if (patches != null && patches.Any())
        {
            await UpdatePatchInfoAsync(applicationId, patches, false, false, false, false, actorId);
        }
    }
    #endregion
}
