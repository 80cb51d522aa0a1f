/*
 * Stores and reads file-management nodes per application. It uses an EF Core context for
 * single-row reads and writes, and Dapper SQL that loads each node together with its metadata rows
 * and ACL items. Reads by id go through a cache keyed per application and node; batch reads query
 * only the ids missing from the cache and then cache what they fetched. SaveAsync inserts or
 * updates nodes, rewrites their ACL items and metadata through the injected repositories, queues
 * Hangfire jobs that rebuild children's complete paths, and then drops the affected cache keys.
 * The protected Build*Expression helpers turn a NodeBaseQueryModel into a SQL WHERE fragment and
 * add every value to the shared conditionParameters dictionary under numbered keys.
 */
using Dapper;
using Hangfire;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Hangfire;
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Subclasses can change the default type, the code rule, the selected columns and every query
    /// fragment through the virtual members. Each EF Core step here is preceded by ChangeDatabase
    /// with the relevant application id.
    /// </summary>
    public class NodeBaseRepository : FileMngBaseRepository<NodeEntity>
    {
        #region Properties
        /// <summary>
        /// Holds single nodes under keys from _nodeCacheKeyBuilder. SaveAsync, DeleteAsync and the
        /// Hangfire path job remove those keys after they write.
        /// </summary>
        protected readonly ICacheService CacheService;
        /// <summary>
        /// Turns stored MetadataEntity rows into a node's MetadataObj and MetadataContentObj when
        /// loading, and turns those objects back into rows when saving.
        /// </summary>
        protected readonly IMetadataFactory MetadataFactory;
        protected readonly IMetadataRepository MetadataRepository;
        protected readonly IACLItemRepository AclItemRepository;
        /// <summary>
        /// Builds the three kinds of cache key used here: one per application, one per application
        /// and node id, and one per application and node type.
        /// </summary>
        private readonly INodeCacheKeyBuilder _nodeCacheKeyBuilder;
        /// <summary>
        /// Each table name is read from the EF Core model on every access, so the raw SQL below
        /// uses the mapped table names rather than literal ones.
        /// </summary>
        protected string UserNodeEntityTableName => qc.Model.FindEntityType(typeof(NodeUserEntity)).GetTableName();
        protected string NodeEntityTableName => qc.Model.FindEntityType(typeof(NodeEntity)).GetTableName();
        protected string MetadataEntityTableName => qc.Model.FindEntityType(typeof(MetadataEntity)).GetTableName();
        protected string AclItemEntityTableName => qc.Model.FindEntityType(typeof(ACLItemEntity)).GetTableName();
        #endregion

        #region Constructor
        public NodeBaseRepository(FileMngDataContext dbContext,
            IDbConnectionStringResolver dbConnectionStringResolver,
            ICacheService cacheService,
            INodeCacheKeyBuilder nodeCacheKeyBuilder,
            IMetadataFactory metadataFactory,
            IACLItemRepository aclItemRepository,
            IMetadataRepository metadataRepository)
            : base(dbContext, dbConnectionStringResolver)
        {
            CacheService = cacheService;
            MetadataFactory = metadataFactory;
            _nodeCacheKeyBuilder = nodeCacheKeyBuilder;
            AclItemRepository = aclItemRepository;
            MetadataRepository = metadataRepository;
        }
        #endregion        

        #region Read methods
        public virtual async Task<NodeEntity> FindAsync(Guid applicationId, Guid nodeId)
        {         
            return await FindAsync(applicationId, nodeId, false);
        }

        /// <summary>
        /// Reads the bare row through EF Core without tracking, without the cache and without the
        /// stored procedure, so MetadataObj, MetadataContentObj and ACLObject are not filled in.
        /// The query matches on the id alone, with no application filter.
        /// </summary>
        public virtual async Task<NodeEntity> FindAsync(Guid nodeId)
        {
            ChangeDatabase(Guid.Empty);
            return await qc.NodeEntities.AsNoTracking().FirstOrDefaultAsync(x => x.Id == nodeId);
        }

        /// <summary>
        /// With ignoreCache the stored procedure runs every time and nothing is written to the
        /// cache. Otherwise GetOrCreate returns the cached node, or runs the same read and keeps
        /// its result under the node key that InvalidCache(applicationId, nodeId) removes.
        /// </summary>
        public virtual async Task<NodeEntity> FindAsync(Guid applicationId, Guid nodeId, bool ignoreCache)
        {
            if(ignoreCache)
            {
                return await FindWithoutCacheAsync(applicationId, nodeId);
            }

            var nodeCacheKey = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);

            return await CacheService.GetOrCreate(nodeCacheKey, async () =>
            { 
                return await FindWithoutCacheAsync(applicationId, nodeId);
            });
        }       

        /// <summary>
        /// An empty or null type returns the cached node as it is. Otherwise the node is returned
        /// only when its Type equals type exactly, case included. A stored "folder-map" requested
        /// as "Folder-Map" gives null here, while FindByCodeAsync with a type would match it.
        /// </summary>
        public virtual async Task<NodeEntity> FindAsync(Guid applicationId,
            string type,
            Guid nodeId)
        {
            var res = await FindAsync(applicationId, nodeId);
            if (string.IsNullOrEmpty(type))
            {
                return res;
            }

            return res?.Type == type ? res : null;
        }

        /// <summary>
        /// Code lookups always bypass the cache, because no cache key in this class is built from a
        /// code.
        /// </summary>
        public virtual async Task<NodeEntity> FindByCodeAsync(Guid applicationId, string code)
        {
            return await FindWithoutCacheAsync(applicationId, code);
        }

        /// <summary>
        /// The type comparison ignores case, unlike FindAsync by id and type. A null type never
        /// matches, so this returns null even for an existing node, and a node whose Type is null
        /// is never returned.
        /// </summary>
        public virtual async Task<NodeEntity> FindByCodeAsync(Guid applicationId, string type, string code)
        {
            var res = await FindWithoutCacheAsync(applicationId, code);

            if(res != null && res.Type != null && res.Type.Equals(type, StringComparison.OrdinalIgnoreCase))
            {
                return res;
            }

            return null;
        }

        /// <summary>
        /// GetNodeById must return three result sets in the order nodes, metadata rows, ACL items,
        /// because BuildNodeEntities reads the grids in that order. Only the first node is kept.
        /// </summary>
        protected virtual async Task<NodeEntity> FindWithoutCacheAsync(Guid applicationId, Guid nodeId)
        {
            string sp = $"EXEC [dbo].[GetNodeById] @applicationId,@nodeId";
            using (IDbConnection conn = GetConnection(applicationId))
            {
                var dr = await conn.QueryMultipleAsync(sp, new { applicationId, nodeId });
                var model = await BuildNodeEntities(applicationId, dr);
                return model.FirstOrDefault();
            }
        }
        
        /// <summary>
        /// Uses the same three-result-set contract as the id lookup, through GetNodeByCode. If
        /// several rows share the code, the first row the procedure returns wins.
        /// </summary>
        protected virtual async Task<NodeEntity> FindWithoutCacheAsync(Guid applicationId, string code)
        {
            string sp = $"EXEC [dbo].[GetNodeByCode] @applicationId,@code";
            using (IDbConnection conn = GetConnection(applicationId))
            {
                var dr = await conn.QueryMultipleAsync(sp, new { applicationId, code });
                var model = await BuildNodeEntities(applicationId, dr); 
                return model.FirstOrDefault();
            }
        }

        protected virtual Task<IEnumerable<NodeEntity>> ListByIdsWithoutCacheAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            return ListByIdsWithoutCacheAsync(new Guid[] { applicationId }, nodeIds);
        }

        protected virtual async Task<IEnumerable<NodeEntity>> ListByIdsWithoutCacheAsync(IEnumerable<Guid> applicationIds, IEnumerable<Guid> nodeIds)
        {
            // The ACL SELECT filters with MetadataEntity's column names, so it relies on the ACL
            // table having NodeId and ApplicationId columns with the same names.
            var sql = $@"
SELECT {BuildSelectAllColumns()}
FROM {NodeEntityTableName}
WHERE 
    [{nameof(NodeEntity.Id)}] IN @nodeIds AND 
    [{nameof(NodeEntity.ApplicationId)}] IN @applicationIds

SELECT [Id]
      ,[ApplicationId]
      ,[MetaFieldName]
      ,[FieldType]
      ,[IsCultureSpecific]
      ,[LanguageName]
      ,[BooleanValue]
      ,[DoubleValue]
      ,[DateTimeValue]
      ,[StringValue]
      ,[GuidValue]
      ,[IsMetadataContent]
      ,[FieldSelectionValueJson]
      ,[FieldValueTexts]
      ,[NodeId]
      ,[SortOrder]
      ,[MetadataJson]
FROM [{MetadataEntityTableName}]
WHERE  
    [{nameof(MetadataEntity.NodeId)}] IN @nodeIds AND 
    [{nameof(MetadataEntity.ApplicationId)}] IN @applicationIds

SELECT [Id]
      ,[ApplicationId]
      ,[ObjectId]
      ,[ObjectCode]
      ,[ObjectName]
      ,[ObjectType]
      ,[AccessType]
      ,[NodeId]
FROM [{AclItemEntityTableName}]
WHERE 
    [{nameof(MetadataEntity.NodeId)}] IN @nodeIds AND 
    [{nameof(MetadataEntity.ApplicationId)}] IN @applicationIds
";
            using (IDbConnection conn = GetConnection(applicationIds.FirstOrDefault()))
            {
                var res = await conn.QueryMultipleAsync(sql, new { nodeIds, applicationIds });
                return await BuildNodeEntities(applicationIds, res);
            }
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            return ListByIdsAsync(applicationId, nodeIds, false);
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(IEnumerable<Guid> applicationIds, IEnumerable<Guid> nodeIds)
        {
            return ListByIdsAsync(applicationIds, nodeIds, false);
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool ignoreCache)
        {
            return ListByIdsAsync(new Guid[] { applicationId }, nodeIds, ignoreCache);
        }

        /// <summary>
        /// Only support one applicationId
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListByIdsAsync(IEnumerable<Guid> applicationIds, IEnumerable<Guid> nodeIds, bool ignoreCache)
        {
            // ignoreCache skips both the cache reads and the cache writes, and the query then
            // covers every given application id.
            if (ignoreCache)
            {
                return await ListByIdsWithoutCacheAsync(applicationIds, nodeIds);
            }

            // Cache hits are collected first, in the order of nodeIds, and fetched nodes are
            // appended after them in database order, so the result is not in input order. For ids
            // [A, B, C] with only B cached, the result is B followed by whichever of A and C the
            // query finds.
            var nodes = new List<NodeEntity>();
            var missingCacheNodeIdList = new List<Guid>();

            foreach (var nodeId in nodeIds)
            {
                // First() throws when applicationIds is empty and nodeIds is not. With an empty
                // nodeIds the loop never runs and an empty list is returned.
                var nodeCacheKey = _nodeCacheKeyBuilder.BuildCacheKey(applicationIds.First(), nodeId);
                var nodeCache = await CacheService.Get<NodeEntity>(nodeCacheKey);

                // A null from the cache counts as a miss, and that id is read from the database
                // below.
                if (nodeCache == null)
                {
                    missingCacheNodeIdList.Add(nodeId);
                }
                else
                {
                    nodes.Add(nodeCache);
                }
            }

            if (missingCacheNodeIdList.Any())
            {
                var missingNodes = await ListByIdsWithoutCacheAsync(applicationIds, missingCacheNodeIdList);
                // Ids that match no row are not cached and are simply absent from the result. If
                // none of the missing ids match, only the cache hits are returned.
                if (missingNodes == null || !missingNodes.Any())
                {
                    return nodes;
                }
                // Storing the fetched nodes under their per-node keys lets the next call for the
                // same ids skip the query.
                await SetCacheNode(applicationIds.First(), missingNodes);
                nodes.AddRange(missingNodes);
            }
            
            return nodes;
        }
        #endregion

        #region Write methods

        /// <summary>
        /// Save node to database
        /// </summary>
        /// <param name="loopUpdateCompletePath">Queue an update of the children's CompletePath</param>
        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool loopUpdateCompletePath, bool refreshCache, Guid? actorId)
        {
            // reorder is declared once for the whole batch and never reset. After a new node, or a
            // node whose parent, name or code changed, every later updated node in nodes is also
            // queued when loopUpdateCompletePath is true.
            bool reorder = false;
            var updated = new List<NodeEntity>();
            var pathJobs = new List<NodeEntity>();
            NodeEntity exist;
            foreach (var node in nodes)
            {
                // These defaults are applied before the lookup, so an update with a null Type or
                // NodeTypeObj writes the default type and Folder over the stored values.
                node.Type ??= GetDefaultNodeType(node);
                node.NodeTypeObj ??= NodeTypeEnum.Folder;
                exist = null;
                // An empty id marks a new node and gets a fresh Guid without a database read. A
                // non-empty id that matches no row also takes the insert branch and keeps the id
                // it was given.
                if (node.Id == Guid.Empty)
                {
                    node.Id = Guid.NewGuid();
                }
                else
                {
                    ChangeDatabase(applicationId);
                    exist = await qc.NodeEntities.AsNoTracking().Where(x => x.Id == node.Id).FirstOrDefaultAsync();
                }

                node.ApplicationId = applicationId;
                // BuildNodeCode runs before the comparison below, so a node sent without a code is
                // compared using the code generated from its name.
                BuildNodeCode(node);

                if (exist != null)
                {
                    // Most fields are copied unconditionally, nulls included, so an update has to
                    // carry the full node. Only ParentId, Name and Code keep their stored values
                    // when the incoming value is null.
                    var madeChange = false;
                    exist.ApplicationId = applicationId;
                    exist.LanguageCode = node.LanguageCode;
                    exist.NodeTypeObj = node.NodeTypeObj;
                    exist.StatusObj = node.StatusObj;
                    exist.Type = node.Type;
                    exist.Description = node.Description;
                    exist.SortOrder = node.SortOrder;
                    exist.CompletePath = node.CompletePath;
                    exist.CompleteCode = node.CompleteCode;
                    exist.CompleteName = node.CompleteName;
                    exist.ImageUrl = node.ImageUrl;
                    exist.MappedId = node.MappedId;
                    exist.MappedPath = node.MappedPath;
                    exist.Keywords = node.Keywords;
                    // A change of parent, name or code sets madeChange, which recomputes the
                    // complete path info, and sets reorder, which lets children be queued for a
                    // path rebuild.
                    if (node.ParentId != null && node.ParentId != exist.ParentId)
                    {
                        exist.ParentId = node.ParentId;
                        reorder = true;
                        madeChange = true;
                    }

                    if (node.Name != null && !node.Name.Equals(exist.Name))
                    {
                        exist.Name = node.Name;
                        reorder = true;
                        madeChange = true;
                    }

                    if (node.Code != null && !node.Code.Equals(exist.Code))
                    {
                        exist.Code = node.Code;
                        reorder = true;
                        madeChange = true;
                    }

                    // Runs after the three assignments above, so FillCompletePathInfo sees the new
                    // parent, name and code. Without such a change, the CompletePath, CompleteCode
                    // and CompleteName copied from the incoming node stay as they were sent.
                    if (madeChange)
                    {
                        await FillCompletePathInfo(applicationId, exist);
                    }

                    exist.ObjectId = node.ObjectId;
                    exist.ObjectType = node.ObjectType;
                    exist.MetaContentType = node.MetaContentType;
                    exist.MetadataJson = node.MetadataJson;
                    exist.OwnerId = node.OwnerId;
                    // The incoming OwnerId wins; the actor becomes the owner only when the
                    // incoming node has none.
                    if (exist.OwnerId is null)
                        exist.OwnerId = actorId;

                    exist.IsDeleted = node.IsDeleted;
                    exist.IsPublish = node.IsPublish;
                    exist.PublishOnDate = node.PublishOnDate;
                    exist.PublishStartDate = node.PublishStartDate;
                    exist.PublishEndDate = node.PublishEndDate;
                    exist.IsSearchable = node.IsSearchable;
                    // CreatedOnDate is taken from the incoming node as it is, so a node sent
                    // without it clears the stored creation date.
                    exist.CreatedOnDate = node.CreatedOnDate;
                    exist.RelatedBaseCategory = node.RelatedBaseCategory;
                    exist.RelatedFondId = node.RelatedFondId;
                    exist.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
                    exist.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
                    exist.RelatedRecordId = node.RelatedRecordId;
                    exist.RelatedProjectId = node.RelatedProjectId;
                    exist.RelatedTaskId = node.RelatedTaskId;
                    exist.RelatedRespartnerId = node.RelatedRespartnerId;
                    exist.RelatedObject1 = node.RelatedObject1;
                    exist.RelatedObject1Type = node.RelatedObject1Type;
                    exist.RelatedObject2 = node.RelatedObject2;
                    exist.RelatedObject2Type = node.RelatedObject2Type;
                    exist.RelatedFileId = node.RelatedFileId;
                    exist.RelatedObjectIds = node.RelatedObjectIds;
                    exist.RelatedObjsJson = node.RelatedObjsJson;
                    exist.WorkflowStatus = node.WorkflowStatus;
                    exist.WorkflowState = node.WorkflowState;
                    exist.Content = node.Content;
                    exist.MetadataObj = node.MetadataObj;
                    exist.FileMetadataObject = node.FileMetadataObject;
                    exist.MetadataContentObj = node.MetadataContentObj;
                    exist.LabelsObjs = node.LabelsObjs;
                    exist.ACLObject = node.ACLObject;

                    if (actorId != null)
                    {
                        exist.LastModifiedByUserId = actorId;
                    }

                    // The entity came from an AsNoTracking query, so Update attaches it and marks
                    // its columns modified for the SaveChangesAsync below.
                    exist.LastModifiedOnDate = DateTime.UtcNow;
                    qc.NodeEntities.Update(exist);

                    if (reorder && loopUpdateCompletePath)
                    {
                        pathJobs.Add(exist);
                    }
                    updated.Add(exist);
                }
                else
                {
                    // The caller's own object is added to the context, so that instance receives
                    // the generated Id, the owner, the complete path info and the dates.
                    exist = node;
                    exist.Code = node.Code;
                    exist.OwnerId ??= actorId;
                    await FillCompletePathInfo(applicationId, exist);
                    if (actorId != null)
                    {
                        exist.CreatedByUserId = actorId;
                    }

                    // Dates that are missing or fall in 1900 or earlier are replaced with the
                    // current UTC time. A default DateTime of year 1 becomes now, while a date in
                    // 1901 is kept.
                    exist.CreatedOnDate = (node.CreatedOnDate != null && node.CreatedOnDate.Value.Year > 1900) ? node.CreatedOnDate : DateTime.UtcNow;
                    exist.LastModifiedOnDate = (node.LastModifiedOnDate != null && node.LastModifiedOnDate.Value.Year > 1900) ? node.LastModifiedOnDate : DateTime.UtcNow;
                    if (actorId != null)
                    {
                        exist.LastModifiedByUserId = actorId;
                    }

                    qc.NodeEntities.Add(exist);
                    updated.Add(exist);
                    // Setting reorder here affects only the later updated nodes of the same batch;
                    // the new node itself is never added to pathJobs.
                    reorder = true;
                }

                exist = null;
            }

            // One SaveChangesAsync commits every insert and update of the batch. ChangeDatabase is
            // repeated here because the loop calls it only for nodes that have an existing id.
            ChangeDatabase(applicationId);
            await qc.SaveChangesAsync();
            // ACL items and metadata are written after the nodes, through their own repositories,
            // using the ids the loop filled in.
            await SaveAclObjectAsync(applicationId, updated);
            await SaveAllMetadataAsync(applicationId, updated);
            // Queued once the rows are stored, so the jobs read the new parent, name and code.
            foreach (var item in pathJobs)
            {
                await UpdateChildrenCompletePathJobQueue(applicationId, actorId, item);
            }

            // refreshCache also drops the application-wide key. The per-type and per-node keys of
            // every saved node are dropped in all cases.
            if (refreshCache)
            {
                await InvalidCache(applicationId);
            }

            foreach (var item in updated)
            {
                await InvalidCache(applicationId, item.Type);
                await InvalidCache(applicationId, item.Id);
            }
            return updated;
        }

        /// <summary>
        /// Removes the application-wide key. The two overloads below each remove one per-node or
        /// per-type key.
        /// </summary>
        public virtual async Task InvalidCache(Guid applicationId)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId);
            await CacheService.Remove(key);
        }

        public virtual async Task InvalidCache(Guid applicationId, Guid nodeId)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);
            await CacheService.Remove(key);
        }

        public virtual async Task InvalidCache(Guid applicationId, string type)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, type);
            await CacheService.Remove(key);
        }

        /// <summary>
        /// Runs as a Hangfire job queued by UpdateChildrenCompletePathJobQueue.
        /// Node_RebuildCompletePath does the rebuild in the database and returns rows of
        /// ApplicationId and Id. Each returned pair has its node cache key removed, so later cached
        /// reads see the new paths.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task UpdateChildrenCompletePathJob(Guid applicationId, Guid? nodeId, Guid actorId)
        {
            // A null nodeId ends the job without touching the database.
            if (!nodeId.HasValue)
                return;
            using (IDbConnection conn = GetConnection(applicationId))
            {
                var res = await conn.QueryAsync<BaseIdEntity>($@"EXEC [dbo].[Node_RebuildCompletePath] @ApplicationId, @NodeId, @ActorId", new { applicationId, nodeId, actorId });
                foreach (var child in res)
                {
                    await InvalidCache(child.ApplicationId, child.Id);
                }
            }
        }

        /// <summary>
        /// Soft delete: the row stays and only IsDeleted is set. The node is loaded through the
        /// cached FindAsync, so the entity passed to Update may come from the cache rather than
        /// from a fresh read.
        /// </summary>
        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId)
        {
            ChangeDatabase(applicationId);
            var exist = await FindAsync(applicationId, nodeId);
            if (exist == null)
            {
                throw new NotFoundException("NodeNotFound");
            }

            exist.IsDeleted = true;
            qc.NodeEntities.Update(exist);
            await qc.SaveChangesAsync();

            // Only the node key and, when Type is set, the type key are removed; the
            // application-wide key is left in place.
            await InvalidCache(applicationId, nodeId);
            if (!string.IsNullOrEmpty(exist.Type))
            {
                await InvalidCache(applicationId, exist.Type);
            }

            return exist;
        }

        #endregion

        #region Helpers
        /// <summary>
        /// If Type is not specified, default Type is folder-map
        /// </summary>
        protected virtual string GetDefaultNodeType(NodeEntity node)
        {
            return "folder-map";
        }

        /// <summary>
        /// A non-blank Code is kept as given. Because SaveAsync compares codes after this runs, a
        /// generated code that differs from the stored code counts as a code change.
        /// </summary>
        protected virtual void BuildNodeCode(NodeEntity node)
        {
            if (!string.IsNullOrWhiteSpace(node.Code))
                return;
            node.Code = node.Name.ToUniqueName();
        }

        /// <summary>
        /// Writes each node under its per-node key. ListByIdsAsync calls this for the nodes that
        /// were cache misses.
        /// </summary>
        protected virtual async Task SetCacheNode(Guid applicationId, IEnumerable<NodeEntity> missingNodes)
        {
            foreach (var node in missingNodes)
            {
                string cacheKey = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, node.Id);
                await CacheService.Set(cacheKey, node);
            }
        }

        /// <summary>
        /// Build the query condition string
        /// </summary>
        protected virtual string BuildQueryExpression(Guid applicationId, NodeBaseQueryModel query, Dictionary<string, object> conditionParameters)
        {
            return this.BuildQueryExpression(new Guid[] { applicationId }, query, conditionParameters);
        }

        protected virtual string BuildQueryExpression(IEnumerable<Guid> applicationIds, NodeBaseQueryModel query, Dictionary<string, object> conditionParameters)
        {
            string res = base.BuildQueryExpression(applicationIds, query, conditionParameters);

            // The leading comma is cut with [1..]. Codes ["a", "b"] give ",@Code0,@Code1", which
            // becomes "[Code] IN (@Code0,@Code1)".
            if (query.Codes != null && query.Codes.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < query.Codes.Count(); i++)
                {
                    impcodes += $",@Code{i}";
                    conditionParameters.TryAdd($"@Code{i}", query.Codes.ElementAt(i));
                }
                res += $" AND ([{nameof(NodeEntity.Code)}] IN ({impcodes[1..]}))";
            }

            if (query.Types != null && query.Types.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < query.Types.Count(); i++)
                {
                    impcodes += $",@Types{i}";
                    conditionParameters.TryAdd($"@Types{i}", query.Types[i]);
                }
                res += $" AND ([{nameof(NodeEntity.Type)}] IN ({impcodes[1..]})) ";
            }

            // The name of NodeTypeEnum.File is written into the SQL as a quoted literal, so the
            // NodeType column is compared with the enum's name, not its number.
            if (!query.IncludeFile)
            {
                res += $" AND [{nameof(NodeEntity.NodeType)}]<>'{NodeTypeEnum.File}'";
            }

            // Each label is a substring match on the LabelsJson text, so a node matches when any
            // of the labels occurs in it. [3..] removes the " OR" in front of the first test.
            if (query.Labels != null && query.Labels.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < query.Labels.Count(); i++)
                {
                    impcodes += $" OR [{nameof(NodeEntity.LabelsJson)}] LIKE '%' + @Labels{i} + '%' ";
                    conditionParameters.TryAdd($"@Labels{i}", query.Labels.ElementAt(i));
                }
                impcodes = impcodes[3..];
                res += $" AND (" + impcodes + ")";
            }

            if (query.IsPublish.HasValue)
            {
                res += " AND [" + nameof(NodeEntity.IsPublish) + "]=@IsPublish ";
                conditionParameters.TryAdd("@IsPublish", query.IsPublish.Value);
            }

            if (query.IsSearchable.HasValue)
            {
                res += " AND ([" + nameof(NodeEntity.IsSearchable) + "]=@IsSearchable) ";
                conditionParameters.TryAdd("@IsSearchable", query.IsSearchable.Value);
            }

            if (query.OwnerId.HasValue)
            {
                res += " AND [" + nameof(NodeEntity.OwnerId) + "]=@OwnerId ";
                conditionParameters.TryAdd("@OwnerId", query.OwnerId.Value);
            }

            // Statuses are ORed equality tests. Each piece starts with "OR ", and [3..] removes it
            // from the first piece.
            if (query.StatusList != null && query.StatusList.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < query.StatusList.Count(); i++)
                {
                    impcodes += $"OR [{nameof(NodeEntity.Status)}] = @Status{i} ";
                    conditionParameters.TryAdd($"@Status{i}", query.StatusList.ElementAt(i));
                }

                if (!string.IsNullOrEmpty(impcodes))
                {
                    res += @$" AND ({impcodes[3..]})";
                }
            }


            if (query.LastModifiedDateFrom.HasValue)
            {
                var filter = @" AND [" + nameof(NodeEntity.LastModifiedOnDate) + "] >= @LastModifiedDateFrom ";
                res += filter;
                conditionParameters.TryAdd("@LastModifiedDateFrom", query.LastModifiedDateFrom);
            }

            if (query.LastModifiedDateTo.HasValue)
            {
                var filter = @" AND [" + nameof(NodeEntity.LastModifiedOnDate) + "] <= @LastModifiedDateTo ";
                res += filter;
                conditionParameters.TryAdd("@LastModifiedDateTo", query.LastModifiedDateTo);
            }

            if (query.CreatedOnDateFrom.HasValue)
            {
                var filter = @" AND [" + nameof(NodeEntity.CreatedOnDate) + "] >= @CreatedOnDateFrom ";
                res += filter;
                conditionParameters.TryAdd("@CreatedOnDateFrom", query.CreatedOnDateFrom);
            }

            if (query.CreatedOnDateTo.HasValue)
            {
                var filter = @" AND [" + nameof(NodeEntity.CreatedOnDate) + "] <= @CreatedOnDateTo ";
                res += filter;
                conditionParameters.TryAdd("@CreatedOnDateTo", query.CreatedOnDateTo);
            }

            // A publish window matches when either the start date or the end date is on the right
            // side of the bound. With PublishDateFrom set, a node whose start is earlier still
            // matches if its end is on or after the bound.
            if (query.PublishDateFrom.HasValue)
            {
                var filter = @" AND ([" + nameof(NodeEntity.PublishStartDate) + "] >= @PublishDateFrom OR [" + nameof(NodeEntity.PublishEndDate) + "] >= @PublishDateFrom) ";
                res += filter;
                conditionParameters.TryAdd("@PublishDateFrom", query.PublishDateFrom);
            }

            if (query.PublishDateTo.HasValue)
            {
                var filter = @" AND ([" + nameof(NodeEntity.PublishStartDate) + "] <= @PublishDateTo OR [" + nameof(NodeEntity.PublishEndDate) + "] <= @PublishDateTo) ";
                res += filter;
                conditionParameters.TryAdd("@PublishDateTo", query.PublishDateTo);
            }

            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < query.WorkflowState.Count(); i++)
                {
                    impcodes += $",@WorkflowState{i}";
                    conditionParameters.TryAdd($"@WorkflowState{i}", query.WorkflowState.ElementAt(i));
                }
                res += $" AND ([{nameof(NodeEntity.WorkflowState)}] IN ({impcodes[1..]})) ";
            }

            if (query.RelatedRoles != null && query.RelatedRoles.Any())
            {
                var relatedRolesQueryString = BuildRelatedRolesQueryString(query.RelatedRoles, conditionParameters);
                if (!string.IsNullOrEmpty(relatedRolesQueryString))
                {
                    res += $@" AND ({relatedRolesQueryString})";
                }
            }

            // Query by users and roles
            if (query.IncludeEditableOnly || query.IncludeManageOnly)
            {
                // The editable and manage filters need both lists, even empty ones. A null Users
                // or Roles throws a plain Exception before any clause is added.
                if (query.Users == null)
                {
                    throw new Exception("Users parameter is required in case filter by editable/manage only.");
                }

                if (query.Roles == null)
                {
                    throw new Exception("Roles parameter is required in case filter by editable/manage only.");
                }

                var users = query.Users;
                var roles = query.Roles;

                var queryString = string.Empty;

                // The clause ORs the owner-or-related-role test with the editable ACL test and the
                // manage ACL test, so a node passes if any one of them holds. Each piece is
                // appended with a leading " OR", which [3..] strips from the first piece.
                var subQueryString = BuildRoleOwnerExpression(query.Roles, query.Users, conditionParameters);
                if (!string.IsNullOrEmpty(subQueryString))
                {
                    queryString += " OR " + subQueryString;
                }

                if (query.IncludeEditableOnly)
                {
                    subQueryString = BuildEditableOnlyExpression(roles, users, conditionParameters);
                    if (!string.IsNullOrEmpty(subQueryString))
                    {
                        queryString += " OR (" + subQueryString + ")";
                    }
                }

                if (query.IncludeManageOnly)
                {
                    subQueryString = BuildManageOnlyExpression(roles, users, conditionParameters);
                    if (!string.IsNullOrEmpty(subQueryString))
                    {
                        queryString += " OR (" + subQueryString + ")";
                    }
                }

                if (!string.IsNullOrEmpty(queryString))
                {
                    res += @$" AND ({queryString[3..]} )";
                }
            }
            else if (query.Roles != null || query.Users != null)
            {
                // view
                var queryString = BuildUserRoleExpression(query.Roles, query.Users, query.IncludeEmptyACL, conditionParameters);
                // Without the editable or manage flags, any non-null Roles or Users list turns on
                // the view check from BuildUserRoleExpression, which also applies IncludeEmptyACL.
                if (!string.IsNullOrEmpty(queryString))
                {
                    res += @$" AND ({queryString})";
                }
            }

            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                // The fragment from BuildMetadataQuery refers to MetadataEntity, and Replace swaps
                // every occurrence of that text for the mapped table name.
                var impMetadata = query.BuildMetadataQuery<NodeEntity>(conditionParameters);
                if (!string.IsNullOrEmpty(impMetadata))
                {
                    res += @$" AND ({impMetadata.Replace(nameof(MetadataEntity), MetadataEntityTableName)})";
                }
            }

            if (query.RelationQuery != null)
            {
                // Relation filters test the node's own RelatedObjsJson column rather than a
                // separate table.
                var relationQuery = BuildRelationQueryExpression(query.RelationQuery, conditionParameters);
                if (!string.IsNullOrEmpty(relationQuery))
                {
                    res += @$" AND {relationQuery}";
                }
            }

            return res;
        }

        protected virtual string BuildRoleOwnerExpression(IEnumerable<string> queryRoles, IEnumerable<string> queryUsers, Dictionary<string, object> conditionParameters)
        {
            string impOwnerIds = String.Empty;
            string roleExpression = BuildRelatedRolesQueryString(queryRoles, conditionParameters);

            if (queryUsers != null && queryUsers.Any())
            {
                for (int i = 0; i < queryUsers.Count(); i++)
                {
                    impOwnerIds += $" OR [{nameof(NodeEntity.OwnerId)}]=@OwnerId" + i;
                    // These keys are @OwnerId0, @OwnerId1 and so on, separate from the @OwnerId
                    // key of the query's own OwnerId filter. A second call in the same build finds
                    // the keys already present, and TryAdd keeps the first values.
                    conditionParameters.TryAdd("@OwnerId" + i, queryUsers.ElementAt(i));
                }
            }

            if (string.IsNullOrEmpty(roleExpression))
            {
                return string.IsNullOrEmpty(impOwnerIds) ? impOwnerIds : impOwnerIds[3..];
            }

            return roleExpression + impOwnerIds;
        }

        protected virtual string BuildRelatedRolesQueryString(IEnumerable<string> relatedRoles, Dictionary<string, object> conditionParameters)
        {
            var res = string.Empty;
            if (relatedRoles != null && relatedRoles.Any())
            {
                // With five parameters already held and two roles, the keys are @RelatedRoles5 and
                // @RelatedRoles6, because each TryAdd raises the count by one.
                for (int i = 0; i < relatedRoles.Count(); i++)
                {
                    // The last argument false is passed to the helper as given; [3..] below takes
                    // it that every piece starts with a three-character OR prefix. Keys are
                    // numbered by the parameters already held, so the related-role filter and the
                    // view or editable roles each bind their own values.
                    var parameterKey = "@RelatedRoles" + conditionParameters.Count;
                    res += GALREVAN.Framework.DB.Extensions.DapperDbContextExtensions.BuildContainsQueryString(new string[] { nameof(NodeEntity.RelatedRoleCode) }, parameterKey, false);
                    conditionParameters.TryAdd(parameterKey, relatedRoles.ElementAt(i));
                }

                if (!string.IsNullOrEmpty(res))
                {
                    res = res[3..];
                }
            }

            return res;
        }

        /// <summary>
        /// Builds the view condition: the node has a matching role ACL item, or a matching user ACL
        /// item, or, with includeEmptyACL, no ACL at all. This is ORed with the
        /// owner-or-related-role test. BuildAclQuery wraps each ACL piece in a COUNT subquery
        /// against the ACL table.
        /// </summary>
        protected virtual string BuildUserRoleExpression(IEnumerable<string> queryRoles, IEnumerable<string> queryUsers, bool includeEmptyACL, Dictionary<string, object> conditionParameters)
        {
            string queryString = string.Empty;
            string impRoleCodes = BuildUsersOrRolesExpression(queryRoles, ObjectType.Role, conditionParameters);
            string impUserIds = BuildUsersOrRolesExpression(queryUsers, ObjectType.User, conditionParameters);
            string impOwnerIdsUserAndRoles = BuildRoleOwnerExpression(queryRoles, queryUsers, conditionParameters);

            if (!string.IsNullOrEmpty(impRoleCodes))
            {
                queryString += $"OR ({BuildAclQuery(impRoleCodes)}) ";
            }

            if (!string.IsNullOrEmpty(impUserIds))
            {
                queryString += $"OR ({BuildAclQuery(impUserIds)}) ";
            }

            // A node counts as having no ACL only when its [ACL] column is null and it has no ACL
            // item rows for the listed applications. This alternative is ORed with the role and
            // user matches.
            if (includeEmptyACL)
            {
                var aclCountQuery = $"(SELECT COUNT(1) " +
                                    $"FROM [{AclItemEntityTableName}] " +
                                    $"WHERE [{nameof(ACLItemEntity.ApplicationId)}] IN @ApplicationIds AND " +
                                    $"[{nameof(ACLItemEntity.NodeId)}] = n.[{nameof(NodeEntity.Id)}]) = 0";

                impRoleCodes = "[ACL] IS NULL  AND " + aclCountQuery;
                if (!string.IsNullOrEmpty(queryString))
                {
                    impRoleCodes = $"({impRoleCodes}) OR  ({queryString[3..]})";
                }
            }
            else if (!string.IsNullOrEmpty(queryString))
            {
                // The queryString pieces start with "OR ", so [3..] leaves the ACL subqueries
                // joined by OR inside the outer parentheses.
                impRoleCodes = "(" + queryString[3..] + ")";
            }

            if (!string.IsNullOrEmpty(impOwnerIdsUserAndRoles))
            {
                impRoleCodes += $"OR ({impOwnerIdsUserAndRoles})";
            }

            return impRoleCodes;
        }

        /// <summary>
        /// Manage access means an ACL item for one of the users or roles with AccessType All or
        /// FullControlAndInherit; the enum values are written into the SQL as integer literals. An
        /// empty result means no users or roles were given, and the caller then adds no manage
        /// clause.
        /// </summary>
        protected virtual string BuildManageOnlyExpression(IEnumerable<string> queryRoles, IEnumerable<string> queryUsers, Dictionary<string, object> conditionParameters)
        {

            string condition = string.Empty;
            string impUserIds = this.BuildUsersOrRolesExpression(queryUsers, ObjectType.User, conditionParameters);
            string impRoleCodes = this.BuildUsersOrRolesExpression(queryRoles, ObjectType.Role, conditionParameters);

            if (!string.IsNullOrEmpty(impUserIds))
            {
                condition += $"OR {impUserIds}";
            }

            if (!string.IsNullOrEmpty(impRoleCodes))
            {
                condition += $"OR {impRoleCodes}";
            }

            if (string.IsNullOrEmpty(condition))
            {
                return condition;
            }

            condition = $@"
({condition[3..]}) AND 
([{nameof(ACLItemEntity.AccessType)}] = {(int)AccessType.All} OR 
[{nameof(ACLItemEntity.AccessType)}] = {(int)AccessType.FullControlAndInherit})";

            return BuildAclQuery(condition);
        }

        /// <summary>
        /// Has the same shape as the manage check, with ModifyAndInherit added to the accepted
        /// access types, so every manage grant also counts as editable.
        /// </summary>
        protected virtual string BuildEditableOnlyExpression(IEnumerable<string> roles, IEnumerable<string> users, Dictionary<string, object> conditionParameters)
        {
            string impUserIds = this.BuildUsersOrRolesExpression(users, ObjectType.User, conditionParameters);
            string impRoleCodes = this.BuildUsersOrRolesExpression(roles, ObjectType.Role, conditionParameters);

            string condition = string.Empty;
            if (!string.IsNullOrEmpty(impUserIds))
            {
                condition += $"OR {impUserIds}";
            }

            if (!string.IsNullOrEmpty(impRoleCodes))
            {
                condition += $"OR {impRoleCodes}";
            }

            if (string.IsNullOrEmpty(condition))
            {
                return condition;
            }

            condition = $@"
({condition[3..]}) AND 
([{nameof(ACLItemEntity.AccessType)}] = {(int)AccessType.ModifyAndInherit} OR 
[{nameof(ACLItemEntity.AccessType)}] = {(int)AccessType.FullControlAndInherit} OR 
[{nameof(ACLItemEntity.AccessType)}] = {(int)AccessType.All})";

            return BuildAclQuery(condition);
        }

        protected virtual string BuildUsersOrRolesExpression(IEnumerable<string> userOrRoles, ObjectType objectType, Dictionary<string, object> conditionParameters)
        {
            if (userOrRoles == null)
            {
                return string.Empty;
            }

            string impUserIds = string.Empty;
            for (int i = 0; i < userOrRoles.Count(); i++)
            {
                impUserIds += $",@{objectType}{i}";
                conditionParameters.TryAdd($"@{objectType}{i}", userOrRoles.ElementAt(i));
            }

            if (string.IsNullOrEmpty(impUserIds))
            {
                return string.Empty;
            }

            return $@"
([{nameof(ACLItemEntity.ObjectType)}] = {(int)objectType} AND [{nameof(ACLItemEntity.ObjectId)}] IN ({impUserIds[1..]})) OR 
([{nameof(ACLItemEntity.ObjectType)}] = {(int)objectType} AND [{nameof(ACLItemEntity.ObjectCode)}] IN ({impUserIds[1..]}))";
        }

        private string BuildAclQuery(string condition)
        {
            return !string.IsNullOrEmpty(condition)
                ? $"(SELECT COUNT(1) " +
                  $"FROM [{AclItemEntityTableName}] " +
                  $"WHERE [{nameof(ACLItemEntity.ApplicationId)}] IN @ApplicationIds AND " +
                  $"[{nameof(ACLItemEntity.NodeId)}] = n.[{nameof(NodeEntity.Id)}] AND ({condition})) > 0"
                : condition;
        }

        protected virtual string BuildRelationQueryExpression(RelationQueryModel relationQuery, Dictionary<string, object> conditionParameters)
        {
            var relatedObjsCondition = string.Empty;
            if (relationQuery.ObjectIds != null && relationQuery.ObjectIds.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < relationQuery.ObjectIds.Count(); i++)
                {
                    impcodes += $",@ObjectIds{i}";
                    conditionParameters.TryAdd($"@ObjectIds{i}", relationQuery.ObjectIds.ElementAt(i));
                }
                // Each filter starts with " AND", and [4..] at the end drops the first one; all
                // given filters have to hold on the same related object.
                relatedObjsCondition = " AND [ObjectId] IN (" + impcodes[1..] + ")";
            }
            if (relationQuery.ObjectTypes != null && relationQuery.ObjectTypes.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < relationQuery.ObjectTypes.Count(); i++)
                {
                    impcodes += $",@ObjectTypes{i}";
                    conditionParameters.TryAdd($"@ObjectTypes{i}", relationQuery.ObjectTypes.ElementAt(i));
                }
                relatedObjsCondition += " AND [ObjectType] IN (" + impcodes[1..] + ")";
            }
            if (relationQuery.ObjectNames != null && relationQuery.ObjectNames.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < relationQuery.ObjectNames.Count(); i++)
                {
                    impcodes += $",@ObjectNames{i}";
                    conditionParameters.TryAdd($"@ObjectNames{i}", relationQuery.ObjectNames.ElementAt(i));
                }
                relatedObjsCondition += " AND [ObjectName] IN (" + impcodes[1..] + ")";
            }
            if (relationQuery.ObjectCodes != null && relationQuery.ObjectCodes.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < relationQuery.ObjectCodes.Count(); i++)
                {
                    impcodes += $",@ObjectCodes{i}";
                    conditionParameters.TryAdd($"@ObjectCodes{i}", relationQuery.ObjectCodes.ElementAt(i));
                }
                relatedObjsCondition += " AND [ObjectCode] IN (" + impcodes[1..] + ")";
            }
            if (relationQuery.ObjectContents != null && relationQuery.ObjectContents.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < relationQuery.ObjectContents.Count(); i++)
                {
                    impcodes += $",@ObjectContents{i}";
                    conditionParameters.TryAdd($"@ObjectContents{i}", relationQuery.ObjectContents.ElementAt(i));
                }
                relatedObjsCondition += " AND [ObjectContent] IN (" + impcodes[1..] + ")";
            }
            if (relationQuery.ObjectKeywords != null && relationQuery.ObjectKeywords.Any())
            {
                var impcodes = string.Empty;
                for (int i = 0; i < relationQuery.ObjectKeywords.Count(); i++)
                {
                    impcodes += $",@ObjectKeywords{i}";
                    conditionParameters.TryAdd($"@ObjectKeywords{i}", relationQuery.ObjectKeywords.ElementAt(i));
                }
                relatedObjsCondition += " AND [ObjectKeyword] IN (" + impcodes[1..] + ")";
            }

            if (string.IsNullOrEmpty(relatedObjsCondition))
            {
                return relatedObjsCondition;
            }
            // ISJSON = 1 excludes nodes whose RelatedObjsJson is null or not valid JSON. OPENJSON
            // WITH reads each array element's properties into typed columns, which the WHERE
            // clause tests.
            return $@"
ISJSON([{nameof(NodeEntity.RelatedObjsJson)}]) = 1 AND 
(
    SELECT COUNT(1) 
    FROM OPENJSON([{nameof(NodeEntity.RelatedObjsJson)}]) WITH (
        ObjectId nvarchar(36) '$.ObjectId', 
        ObjectCode nvarchar(2000) '$.ObjectCode', 
        ObjectName nvarchar(4000) '$.ObjectName', 
        ObjectType nvarchar(200) '$.ObjectType', 
        ObjectKeyword nvarchar(4000) '$.ObjectKeyword',
        ObjectContent nvarchar(4000) '$.ObjectContent'
    ) AS RelatedObjs
    WHERE {relatedObjsCondition[4..]}
) > 0
";
        }

        /// <summary>
        /// Dapper maps these columns to NodeEntity by name, so a property left out of this list
        /// keeps its default value in nodes loaded by ListByIdsWithoutCacheAsync.
        /// </summary>
        protected virtual string BuildSelectAllColumns()
        {
            return $@"[{nameof(NodeEntity.Id)}]
,[{nameof(NodeEntity.ApplicationId)}]
,[{nameof(NodeEntity.Type)}]
,[{nameof(NodeEntity.Code)}]
,[{nameof(NodeEntity.Name)}]
,[{nameof(NodeEntity.ParentId)}]
,[{nameof(NodeEntity.Description)}]
,[{nameof(NodeEntity.SortOrder)}]
,[{nameof(NodeEntity.Status)}]
,[{nameof(NodeEntity.Content)}]
,[{nameof(NodeEntity.ImageUrl)}]
,[{nameof(NodeEntity.MappedId)}]
,[{nameof(NodeEntity.MappedPath)}]
,[{nameof(NodeEntity.MetaContentType)}]
,[{nameof(NodeEntity.IsPublish)}]
,[{nameof(NodeEntity.PublishOnDate)}]
,[{nameof(NodeEntity.PublishStartDate)}]
,[{nameof(NodeEntity.PublishEndDate)}]
,[{nameof(NodeEntity.NodeType)}]
,[{nameof(NodeEntity.OwnerId)}]
,[{nameof(NodeEntity.ObjectId)}]
,[{nameof(NodeEntity.ObjectType)}]
,[{nameof(NodeEntity.RelatedObjectIds)}]
,[{nameof(NodeEntity.RelatedRoleCode)}]
,[{nameof(NodeEntity.RelatedObjsJson)}]
,[{nameof(NodeEntity.Keywords)}]
,[{nameof(NodeEntity.LabelsJson)}]
,[{nameof(NodeEntity.IsSearchable)}]
,[{nameof(NodeEntity.RelatedFileId)}]
,[{nameof(NodeEntity.FileMetadata)}]
,[{nameof(NodeEntity.CompleteCode)}]
,[{nameof(NodeEntity.CompleteName)}]
,[{nameof(NodeEntity.CompletePath)}]
,[{nameof(NodeEntity.MappedInfoJson)}]
,[{nameof(NodeEntity.c_left)}]
,[{nameof(NodeEntity.c_right)}]
,[{nameof(NodeEntity.c_level)}]
,[{nameof(NodeEntity.IsDeleted)}]
,[{nameof(NodeEntity.CreatedByUserId)}]
,[{nameof(NodeEntity.LastModifiedByUserId)}]
,[{nameof(NodeEntity.LastModifiedOnDate)}]
,[{nameof(NodeEntity.CreatedOnDate)}]
,[{nameof(NodeEntity.WorkflowState)}]
,[{nameof(NodeEntity.WorkflowStatus)}]";
        }

        /// <summary>
        /// Converts every ACL item of every node into an ACLItemEntity and saves them all in one
        /// call. If no node in the batch carries any ACL item, the stored ACL items of all these
        /// nodes are deleted instead. If at least one node does, only SaveAsync runs, and nodes
        /// without items are not passed to it.
        /// </summary>
        protected virtual async Task SaveAclObjectAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities)
        {
            var aclCollection = nodeEntities.Where(x => x.ACLObject != null && x.ACLObject.ACLItems != null && x.ACLObject.ACLItems.Any())
                .SelectMany(nodeEntity => nodeEntity.ACLObject.ACLItems.Select(x => new ACLItemEntity(applicationId, nodeEntity.Id, x)));

            if (aclCollection != null && aclCollection.Any())
            {
                await this.AclItemRepository.SaveAsync(applicationId, aclCollection);
            }
            else if (!aclCollection.Any())
            {
                await AclItemRepository.DeleteByNodesAsync(applicationId, nodeEntities.Select(x => x.Id));
            }
        }

        /// <summary>
        /// isMetadataContent chooses what is built: null gives both the metadata content rows and
        /// the plain metadata rows, true gives only content rows, and false gives only plain rows.
        /// A batch that produces no rows at all skips the repository call.
        /// </summary>
        protected virtual async Task SaveMetadataAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities, bool? isMetadataContent)
        {
            var metadataEntities = new List<MetadataEntity>();
            foreach (var node in nodeEntities)
            {
                if (isMetadataContent == null || isMetadataContent.Value)
                {
                    var metadataContents = await this.MetadataFactory.CreateMetadataContents(applicationId, node.MetaContentType, node.Id, node.MetadataContentObj);
                    metadataEntities.AddRange(metadataContents);

                    if (isMetadataContent != null && isMetadataContent.Value)
                    {
                        continue;
                    }
                }

                var metadata = this.MetadataFactory.Create(applicationId, node.Id, node.MetadataObj, false);
                metadataEntities.AddRange(metadata);
            }

            if (metadataEntities == null || !metadataEntities.Any())
            {
                return;
            }

            await this.MetadataRepository.SaveAsync(applicationId, metadataEntities);
        }

        protected virtual async Task SaveAllMetadataAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities)
        {
            // Every stored metadata row of these nodes is deleted first and both kinds are then
            // recreated, so a field removed from a node's metadata is gone after the save.
            // Distinct keeps a node listed twice from being sent twice to the delete.
            var nodeIds = nodeEntities.Select(x => x.Id).Distinct().ToList();
            await this.MetadataRepository.DeleteMetadataByNodeAsync(applicationId, nodeIds);
            await SaveMetadataAsync(applicationId, nodeEntities, null);
        }

        protected virtual Task SaveMetadataAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities)
        {
            return SaveMetadataAsync(applicationId, nodeEntities, false);
        }

        protected virtual async Task SaveMetadataContentAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities)
        {
            await SaveMetadataAsync(applicationId, nodeEntities, true);
        }

        /// <summary>
        /// The parent is loaded through the cached FindAsync. A ParentId that matches no node
        /// passes null, the same as a node without a parent.
        /// </summary>
        protected virtual async Task FillCompletePathInfo(Guid applicationId, NodeEntity node)
        {
            if (!node.ParentId.HasValue)
            {
                node.FillCompletePathInfo(null);
                return;
            }

            var parent = await FindAsync(applicationId, node.ParentId.Value);
            node.FillCompletePathInfo(parent);
        }

        /// <summary>
        /// Hangfire evaluates applicationId, node.Id and the actor at enqueue time and stores them
        /// with the job; a null actor is stored as Guid.Empty. The job runs later, outside this
        /// call, so the returned task is already complete.
        /// </summary>
        protected virtual Task UpdateChildrenCompletePathJobQueue(Guid applicationId, Guid? actorId, NodeEntity node)
        {
            BackgroundJob.Enqueue(() => UpdateChildrenCompletePathJob(applicationId, node.Id, (actorId ?? Guid.Empty)));
            return Task.CompletedTask;
        }
        #endregion Helpers

        #region Private Methods
        /// <summary>
        /// Reads the three grids in the fixed order nodes, metadata rows, ACL items. Nodes whose
        /// ApplicationId is not in applicationIds are returned without MetadataObj,
        /// MetadataContentObj or ACLObject being set.
        /// </summary>
        private async Task<IEnumerable<NodeEntity>> BuildNodeEntities(IEnumerable<Guid> applicationIds, Dapper.SqlMapper.GridReader res)
        {
            var nodeEntities = await res.ReadAsync<NodeEntity>(true);
            var metaDataEntities = await res.ReadAsync<MetadataEntity>(true);
            var aclItemEntities = await res.ReadAsync<ACLItemEntity>(true);
            // With several application ids, each pass builds MetadataObj, MetadataContentObj and
            // ACLObject only for the nodes of its own application.
            foreach (var applicationId in applicationIds)
            {
                foreach (var node in nodeEntities.Where(x => x.ApplicationId == applicationId))
                {
                    //only build metadata content
                    node.MetadataContentObj = await MetadataFactory.Create(applicationId, node.MetaContentType, metaDataEntities.Where(x => x.ApplicationId == applicationId && x.NodeId == node.Id && x.IsMetadataContent));
                    //build local and user metadata
                    node.MetadataObj = MetadataFactory.ConvertToMetaFields(metaDataEntities.Where(x => x.ApplicationId == applicationId && x.NodeId == node.Id && !x.IsMetadataContent));
                    // ConvertToACLObject always returns an object, with an empty item list when
                    // the node has no ACL rows.
                    node.ACLObject = ConvertToACLObject(node, aclItemEntities.Where(x => x.ApplicationId == applicationId && x.NodeId == node.Id));
                }
            }
            return nodeEntities;
        }

        private Task<IEnumerable<NodeEntity>> BuildNodeEntities(Guid applicationId, Dapper.SqlMapper.GridReader res)
        {
            return BuildNodeEntities(new Guid[] { applicationId }, res);
        }

        /// <summary>
        /// Copies five fields of each row into an ACLItem and drops the row's own Id, ApplicationId
        /// and NodeId. The object's ObjectId is the node id as a string.
        /// </summary>
        private ACLObject ConvertToACLObject(IIdEntity entity, IEnumerable<ACLItemEntity> aclItemEntities)
        {
            return new ACLObject()
            {
                ObjectId = entity.Id.ToString(),
                ACLItems = aclItemEntities.Select(acl => new ACLItem()
                {
                    AccessType = acl.AccessType,
                    ObjectCode = acl.ObjectCode,
                    ObjectId = acl.ObjectId,
                    ObjectName = acl.ObjectName,
                    ObjectType = acl.ObjectType
                }).ToList()
            };
        }
        #endregion Private Methods
    }
}
