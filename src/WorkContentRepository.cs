/*
 * Reads and saves work-content records for one application at a time. Reads use hand-written SQL
 * through Dapper on a connection obtained with the application id, and saves go through qc with EF
 * Core. Single-record reads go through a cache keyed by application and id. List and page methods
 * first read only a page of ids, using the WHERE text and parameter dictionary from
 * BuildQueryExpression, and then load each entity through that cached lookup. Saves and deletes
 * remove the affected cache entries only after the database change has been made.
 */
using Dapper;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using S = GALREVAN.Metadata.Models.Query;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    public class WorkContentRepository : FileMngBaseRepository<WorkContentEntity>, IWorkContentRepository
    {
        /// <summary>
        /// This prefix starts every key from BuildCacheKey, and the key also holds the application
        /// id, so the same record id under two applications never shares an entry.
        /// </summary>
        const string CacheItemPrefix = @"S-workcontent-";
        private readonly ICacheService _cacheService;

        #region Constructors
        public WorkContentRepository(
            FileMngDataContext dataContext,
            ICacheService cacheService,
            IDbConnectionStringResolver dbConnectionStringResolver
            ) : base(dataContext, dbConnectionStringResolver)
        {
            _cacheService = cacheService;
        }
        #endregion


        #region IWorkContentRepository impelementation
        public virtual Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId)
        {
            return FindAsync(applicationId, workContentId, false);
        }

        /// <summary>
        /// With ignoreCache true the database is read directly, and the cache is neither read nor
        /// refilled. Otherwise the key for this application and id is tried first, and the uncached
        /// query runs only as the factory that creates the entry.
        /// </summary>
        public virtual async Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId, bool ignoreCache)
        {
            if (ignoreCache)
            {
                return await FindWithoutCacheAsync(applicationId, workContentId);
            }

            var cacheKey = BuildCacheKey(applicationId, workContentId);
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                return await FindWithoutCacheAsync(applicationId, workContentId);
            });
        }
        /// <summary>
        /// Rows with IsDeleted set are skipped. There is no ORDER BY, so if several live rows of
        /// the node share the sort order, the database decides which one comes back.
        /// </summary>
        public virtual async Task<WorkContentEntity> FindByNodeAndSortOrderAsync(Guid applicationId, Guid nodeId, int sortOrder)
        {
            var strSelect = $@"SELECT {BuildSelectAllColumns()} FROM {WorkContentEntityTableName} ";
            strSelect += @"WHERE ApplicationId=@applicationId";
            strSelect += " AND IsDeleted=0";
            strSelect += " AND FkNodeId=@nodeId";
            strSelect += " AND SortOrder=@sortOrder";

            using (var conn = GetConnection(applicationId))
            {
                return await conn.QueryFirstOrDefaultAsync<WorkContentEntity>(
                    strSelect,
                    new { applicationId, nodeId, sortOrder }
                    );
            }
        }

        /// <summary>
        /// Only Id and ApplicationId are read, for the node's live row with the newest
        /// LastModifiedOnDate, or null when the node has none. A caller that needs the full row
        /// loads it through FindAsync.
        /// </summary>
        public virtual async Task<WorkContentIdObject> FindLatestByNodeAsync(Guid applicationId, Guid nodeId)
        {
            var strSelect = "SELECT w.Id, w.ApplicationId ";
            strSelect += $@"FROM {WorkContentEntityTableName} w ";
            strSelect += @"WHERE ApplicationId=@applicationId";
            strSelect += " AND IsDeleted=0";
            strSelect += " AND FkNodeId=@nodeId";
            strSelect += " ORDER BY LastModifiedOnDate DESC ";

            using (var conn = GetConnection(applicationId))
            {
                return await conn.QueryFirstOrDefaultAsync<WorkContentIdObject>(
                    strSelect,
                    new { applicationId, nodeId }
                    );
            }
        }
        /// <summary>
        /// Ids are loaded one at a time through the cached FindAsync, in the order given. Unknown,
        /// deleted or foreign-application ids are dropped rather than returned as null, so the
        /// result can be shorter than the input, and a repeated id appears twice.
        /// </summary>
        public virtual async Task<IEnumerable<WorkContentEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> workContentIds)
        {
            var res = new List<WorkContentEntity>();
            foreach (var id in workContentIds)
            {
                var model = await FindAsync(applicationId, id);
                if (model != null)
                {
                    res.Add(model);
                }
            }

            return res;
        }

        public virtual Task<IEnumerable<WorkContentEntity>> ListAllAsync(Guid applicationId, WorkContentQueryModel query)
        {
            return ListAllAsync(applicationId, query, false);
        }

        public virtual async Task<IEnumerable<WorkContentEntity>> ListAllAsync(Guid applicationId, WorkContentQueryModel query, bool ignoreCache)
        {
            // The defaults are written back into the caller's query object, so after the call a
            // null PageSize reads 20 and a null CurrentPage reads 1.
            query.PageSize ??= 20;
            query.CurrentPage ??= 1;

            var param = new Dictionary<string, object>();
            var conditionQuery = BuildQueryExpression(applicationId, query, param);
            var sortExpression = BuildSortExpression(query);
            using (var conn = GetConnection(applicationId))
            {
                var queryTable = $@"{WorkContentEntityTableName} n";
                // On the cached path only the page of ids is read here, and entities then come
                // from ListByIdsAsync in the same order as the ids. That lookup skips rows with
                // IsDeleted set, so a page can hold fewer than PageSize items.
                if (!ignoreCache)
                {
                    var models = await conn.GetListAsync<WorkContentIdObject>(
                        queryTable,
                        @"n.Id, n.ApplicationId",
                        conditionQuery,
                        param,
                        query.CurrentPage.Value,
                        query.PageSize.Value,
                        sortExpression
                        );
                    return await ListByIdsAsync(applicationId, models.Select(x => x.Id));
                }

                // On the uncached path the page of ids is read first, and the full rows are then
                // fetched in one second query.
                var ids = await conn.GetListAsync<Guid>(
                       queryTable,
                       $"Id",
                       conditionQuery,
                       param,
                       query.CurrentPage.Value,
                       query.PageSize.Value,
                       sortExpression
                       );

                // Returning early here keeps the IN clause below from being built with an empty
                // list.
                if (!ids.Any())
                {
                    return new List<WorkContentEntity>();
                }

                // The second query swaps the filter for the id list and applies the same sort
                // again, because IN gives back rows in no fixed order. Neither this filter nor
                // BuildQueryExpression tests IsDeleted, so unlike the cached path this path keeps
                // deleted rows.
                conditionQuery = $@" Id IN ({string.Join(",", ids.Select(x => $@"'{x}'"))}) ";
                return await conn.QueryAsync<WorkContentEntity>(
                    queryTable,
                    BuildSelectAllColumns(),
                    conditionQuery,
                    sortExpression: sortExpression
                    );
            }
        }

        /// <summary>
        /// Paging works like the cached path of ListAllAsync, with the total added. TotalRecords
        /// counts every row matching the filter, deleted ones included, while the content drops
        /// deleted rows through ListByIdsAsync. A full page can therefore show fewer items than
        /// PageSize.
        /// </summary>
        public virtual async Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query)
        {
            query.PageSize ??= 20;
            query.CurrentPage ??= 1;

            var param = new Dictionary<string, object>();
            var conditionQuery = BuildQueryExpression(applicationId, query, param);
            var sortExpression = BuildSortExpression(query);
            using (var conn = GetConnection(applicationId))
            {
                var queryTable = $@"{WorkContentEntityTableName} n";
                var paged = await conn.GetPagedAsync<WorkContentIdObject>(
                    queryTable,
                    @"n.Id, n.ApplicationId",
                    conditionQuery,
                    param,
                    query.CurrentPage.Value,
                    query.PageSize.Value,
                    sortExpression
                    );

                var ids = paged.Content.Select(x => x.Id);
                var workContents = await ListByIdsAsync(applicationId, ids);
                return new Pagination<WorkContentEntity>(workContents, paged.TotalRecords, paged.CurrentPage, paged.PageSize);
            }
        }

        /// <summary>
        /// Only the page of Id and ApplicationId pairs is returned, without loading entities or
        /// touching the cache. The paging defaults are written back into queryModel as in
        /// ListAllAsync.
        /// </summary>
        public virtual async Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var param = new Dictionary<string, object>();
            var conditionQuery = BuildQueryExpression(applicationId, queryModel, param);
            var sortExpression = BuildSortExpression(queryModel);
            using (var conn = GetConnection(applicationId))
            {
                var queryTable = $@"{WorkContentEntityTableName} n";
                return await conn.GetListAsync<WorkContentIdObject>(
                    queryTable,
                    @"n.Id, n.ApplicationId",
                    conditionQuery,
                    param,
                    queryModel.CurrentPage.Value,
                    queryModel.PageSize.Value,
                    sortExpression
                    );
            }
        }

        /// <summary>
        /// The batch save runs with one item, and its first result comes back. For an update that
        /// result is the row loaded from the database, not the object passed in.
        /// </summary>
        public virtual async Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId)
        {
            var result = await SaveAsync(applicationId, new[] { workContent }, actorId);
            return result?.FirstOrDefault();
        }

        /// <summary>
        /// All items are written by the single SaveChangesAsync after the loop. Their cache entries
        /// are removed only once that save has completed.
        /// </summary>
        public virtual async Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId)
        {
            ChangeDatabase(applicationId);
            var updated = new List<WorkContentEntity>();
            foreach (var workContent in workContents)
            {
                // An empty FkNodeId throws partway through the loop. Items already attached to
                // qc in this call are then never saved here, because SaveChangesAsync is
                // not reached.
                if (workContent.FkNodeId == Guid.Empty)
                {
                    throw new ArgumentException(@"FkNodeIdIsMissing");
                }

                //id exist
                WorkContentEntity exist = null;
                // A new id is written into the caller's own object, so the caller can read it
                // after the call.
                if (workContent.Id == Guid.Empty)
                {
                    workContent.Id = Guid.NewGuid();
                }
                else
                {
                    // This lookup filters by ApplicationId but not IsDeleted. A soft-deleted row
                    // with this id is updated in place, and it takes the IsDeleted value sent by
                    // the caller. An id of another application's row is not found here, so its
                    // insert is refused by the key and that row stays as it is.
                    exist = await qc.WorkContentEntities.AsNoTracking().Where(x => x.Id == workContent.Id && x.ApplicationId == applicationId).FirstOrDefaultAsync();
                }

                // The incoming ApplicationId is overwritten with the argument, so this method
                // saves every item under the given application whatever the object held.
                workContent.ApplicationId = applicationId;
                if (exist is not null)
                {
                    exist.ApplicationId = applicationId;
                    exist.NodeTypeObj = workContent.NodeTypeObj;
                    exist.StatusObj = workContent.StatusObj;
                    exist.Type = workContent.Type;
                    exist.Description = workContent.Description;
                    exist.SortOrder = workContent.SortOrder;
                    exist.CompletePath = workContent.CompletePath;
                    exist.CompleteCode = workContent.CompleteCode;
                    exist.CompleteName = workContent.CompleteName;
                    exist.ImageUrl = workContent.ImageUrl;
                    exist.MappedId = workContent.MappedId;
                    exist.MappedPath = workContent.MappedPath;
                    exist.Keywords = workContent.Keywords;
                    // ParentId, Name and Code keep their stored values when the incoming value is
                    // null. Every other copied field, Description and Content included, is
                    // overwritten even with null.
                    if (workContent.ParentId is not null && workContent.ParentId != exist.ParentId)
                    {
                        exist.ParentId = workContent.ParentId;
                    }

                    if (workContent.Name is not null && !workContent.Name.Equals(exist.Name))
                    {
                        exist.Name = workContent.Name;
                    }
                    if (workContent.Code is not null && !workContent.Code.Equals(exist.Code))
                    {
                        exist.Code = workContent.Code;
                    }

                    exist.LanguageCode = workContent.LanguageCode;
                    exist.ObjectId = workContent.ObjectId;
                    exist.ObjectType = workContent.ObjectType;
                    exist.MetaContentType = workContent.MetaContentType;
                    exist.MetadataJson = workContent.MetadataJson;
                    exist.OwnerId = workContent.OwnerId;
                    // A null incoming owner falls back to the acting user. If actorId is also
                    // null, the owner stays null.
                    if (exist.OwnerId == null)
                    {
                        exist.OwnerId = actorId;
                    }
                    exist.IsDeleted = workContent.IsDeleted;
                    exist.IsPublish = workContent.IsPublish;
                    exist.PublishOnDate = workContent.PublishOnDate;
                    exist.PublishStartDate = workContent.PublishStartDate;
                    exist.PublishEndDate = workContent.PublishEndDate;
                    exist.IsSearchable = workContent.IsSearchable;
                    exist.RelatedBaseCategory = workContent.RelatedBaseCategory;
                    exist.RelatedFondId = workContent.RelatedFondId;
                    exist.RelatedArchiveTypeId = workContent.RelatedArchiveTypeId;
                    exist.RelatedRecordCollectionId = workContent.RelatedRecordCollectionId;
                    exist.RelatedRecordId = workContent.RelatedRecordId;
                    exist.RelatedProjectId = workContent.RelatedProjectId;
                    exist.RelatedTaskId = workContent.RelatedTaskId;
                    exist.RelatedRespartnerId = workContent.RelatedRespartnerId;
                    exist.RelatedObject1 = workContent.RelatedObject1;
                    exist.RelatedObject1Type = workContent.RelatedObject1Type;
                    exist.RelatedObject2 = workContent.RelatedObject2;
                    exist.RelatedObject2Type = workContent.RelatedObject2Type;
                    exist.RelatedFileId = workContent.RelatedFileId;
                    exist.RelatedObjectIds = workContent.RelatedObjectIds;
                    exist.RelatedObjsJson = workContent.RelatedObjsJson;
                    exist.WorkflowStatus = workContent.WorkflowStatus;
                    exist.WorkflowState = workContent.WorkflowState;
                    exist.Content = workContent.Content;
                    exist.MetadataObj = workContent.MetadataObj;
                    exist.FileMetadataObject = workContent.FileMetadataObject;
                    exist.MetadataContentObj = workContent.MetadataContentObj;
                    exist.LabelsObjs = workContent.LabelsObjs;
                    exist.ACLObject = workContent.ACLObject;

                    // Without actorId the previous modifier is kept, but LastModifiedOnDate below
                    // is still set, in local time.
                    if (actorId is not null)
                    {
                        exist.LastModifiedByUserId = actorId;
                    }

                    exist.LastModifiedOnDate = DateTime.Now;
                    // The row was read with AsNoTracking, so Update attaches this instance and
                    // marks all its properties modified. The save then writes every column, not
                    // only the changed ones.
                    qc.WorkContentEntities.Update(exist);
                    updated.Add(exist);
                }
                else
                {
                    // On the insert path the caller's own object is the one added and returned in
                    // the result.
                    exist = workContent;
                    exist.Code = workContent.Code;
                    // The owner defaults to actorId only when the caller gave none.
                    exist.OwnerId = exist.OwnerId ?? actorId;
                    exist.LanguageCode = workContent.LanguageCode;
                    if (actorId is not null)
                    {
                        exist.CreatedByUserId = actorId;
                    }

                    // A CreatedOnDate from the caller is kept only when its year is after 1990. A
                    // default DateTime (year 1) or a year-1990 value is replaced with the current
                    // local time, while a year-1991 value is kept.
                    if (workContent.CreatedOnDate is not null && workContent.CreatedOnDate.Value.Year > 1990)
                    {
                        exist.CreatedOnDate = workContent.CreatedOnDate;
                    }
                    else
                    {
                        exist.CreatedOnDate = DateTime.Now;
                    }

                    if (actorId is not null)
                    {
                        exist.LastModifiedByUserId = actorId;
                    }
                    exist.LastModifiedOnDate = DateTime.Now;

                    qc.WorkContentEntities.Add(exist);
                    updated.Add(exist);
                }
            }

            await qc.SaveChangesAsync();
            // Entries are removed after the write, so the next FindAsync loads the saved row.
            // Removing them before the save would let a read in between cache the old values
            // again.
            foreach (var wc in updated)
            {
                await InvalidCache(applicationId, wc.Id);
            }

            return updated;
        }

        /// <summary>
        /// This counts the rows matching the same filter the list methods use, with no paging.
        /// Deleted rows are counted, since the filter does not test IsDeleted.
        /// </summary>
        public virtual async Task<int> GetCountAsync(Guid applicationId, WorkContentQueryModel queryModel)
        {
            var param = new Dictionary<string, object>();
            var conditionQuery = BuildQueryExpression(applicationId, queryModel, param);
            using (var conn = GetConnection(applicationId))
            {
                return await conn.GetCountAsync(
                    $@"{WorkContentEntityTableName} n",
                    conditionQuery,
                    param
                    );
            }
        }

        /// <summary>
        /// This is a hard delete of the application's own row. The entity returned is the value
        /// read before the delete, or null if it was not visible to FindAsync. actorId is not used.
        /// </summary>
        public virtual async Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId)
        {
            var exist = await FindAsync(applicationId, workContentId);
            // The DELETE matches both id and application, so a row with the same id under another
            // application is left in place.
            var sql = @"DELETE " + WorkContentEntityTableName + " WHERE Id = @workContentId AND ApplicationId = @applicationId";
            using (var conn = GetConnection(applicationId))
            {
                await conn.ExecuteAsync(sql, new { workContentId, applicationId });
                // The entry is removed after the row is gone, so a later FindAsync misses the
                // cache and gets null from the database.
                await InvalidCache(applicationId, workContentId);
                return exist;
            }
        }
        #endregion

        #region protected method
        protected virtual string BuildQueryExpression(Guid applicationId, WorkContentQueryModel query, Dictionary<string, object> conditionParameters)
        {
            var sql = $@" [ApplicationId]=@applicationId ";
            // TryAdd leaves an existing key untouched, so a value already in the dictionary under
            // a key wins over the one given here. Every caller in this class passes a new
            // dictionary.
            conditionParameters.TryAdd(@"@applicationId", applicationId);

            if (query.NodeId.HasValue)
            {
                sql += @" AND [FkNodeId]=@NodeId ";
                conditionParameters.TryAdd(@"@NodeId", query.NodeId);
            }

            if (query.ListNodeId != null && query.ListNodeId.Any())
            {
                // The node ids are written into the SQL as quoted literals rather than as
                // parameters. When NodeId is also set, both conditions must hold.
                var nodeIds = string.Join(",", query.ListNodeId.Select(x => $@"'{x}'"));
                sql += $@"AND FkNodeId IN ({nodeIds})";
            }

            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {

                // The metadata builder may add its own entries to conditionParameters. An empty
                // result adds no condition; it reads @ApplicationIds and the name MetadataEntity,
                // which is pointed at the real table name here.
                var metadataCondition = query.BuildMetadataQuery<WorkContentEntity>(conditionParameters);
                if (!string.IsNullOrEmpty(metadataCondition))
                {
                    conditionParameters.TryAdd(@"@ApplicationIds", new[] { applicationId });
                    sql = $@"{sql} AND {metadataCondition.Replace(nameof(MetadataEntity), MetadataEntityTableName)} ";
                }
            }

            // Each date bound is inclusive, and a From or To bound can be used on its own.
            if (query.LastModifiedDateFrom.HasValue)
            {
                sql += @" AND [LastModifiedOnDate] >= @LastModifiedDateFrom ";
                conditionParameters.TryAdd(@"@LastModifiedDateFrom", query.LastModifiedDateFrom);
            }

            if (query.LastModifiedDateTo.HasValue)
            {
                sql += @" AND [LastModifiedOnDate] <= @LastModifiedDateTo ";
                conditionParameters.TryAdd(@"@LastModifiedDateTo", query.LastModifiedDateTo);
            }

            if (query.CreatedOnDateFrom.HasValue)
            {
                sql += @" AND [CreatedOnDate] >= @CreatedOnDateFrom ";
                conditionParameters.TryAdd(@"@CreatedOnDateFrom", query.CreatedOnDateFrom);
            }

            if (query.CreatedOnDateTo.HasValue)
            {
                sql += @" AND [CreatedOnDate] <= @CreatedOnDateTo ";
                conditionParameters.TryAdd(@"@CreatedOnDateTo", query.CreatedOnDateTo);
            }

            return sql;
        }
        #endregion


        #region private methods
        /// <summary>
        /// The table name is read from the EF Core model mapping on each access, so the SQL follows
        /// the mapped table name, not the class name.
        /// </summary>
        private string WorkContentEntityTableName => qc.Model.FindEntityType(typeof(WorkContentEntity)).GetTableName();
        /// <summary>
        /// This is the only loader behind FindAsync, so its IsDeleted=0 test decides what the cache
        /// can hold. A deleted or foreign-application row gives null.
        /// </summary>
        private async Task<WorkContentEntity> FindWithoutCacheAsync(Guid applicationId, Guid workContentId)
        {
            var strSelect = $@"SELECT {BuildSelectAllColumns()} FROM {WorkContentEntityTableName} ";
            strSelect += @"WHERE ApplicationId=@applicationId";
            strSelect += " AND IsDeleted=0";
            strSelect += " AND Id=@workContentId";

            using (var conn = GetConnection(applicationId))
            {
                return await conn.QueryFirstOrDefaultAsync<WorkContentEntity>(
                     strSelect,
                     new { applicationId, workContentId }
                     );
            }
        }

        /// <summary>
        /// This removes one record's entry and is called after saves and deletes.
        /// </summary>
        private Task InvalidCache(Guid applicationId, Guid workContentId)
        {
            string cacheKey = BuildCacheKey(applicationId, workContentId);
            return _cacheService.Remove(cacheKey);
        }

        /// <summary>
        /// The key is the prefix, the application id and the record id joined with dashes.
        /// </summary>
        private string BuildCacheKey(Guid applicationId, Guid workContentId)
        {
            return $"{CacheItemPrefix}-{applicationId}-{workContentId}";
        }

        /// <summary>
        /// This column list is shared by the full-row queries. Dapper fills properties whose names
        /// match these columns, so a property whose column is not listed here stays at its default
        /// in rows read by FindAsync, FindByNodeAndSortOrderAsync and the uncached ListAllAsync.
        /// </summary>
        private string BuildSelectAllColumns()
        {
            return @"[Id]
,[FkNodeId]
,[ApplicationId]
,[Type]
,[Code]
,[Name]
,[ParentId]
,[Description]
,[SortOrder]
,[Status]
,[Content]
,[ImageUrl]
,[MappedId]
,[MappedPath]
,[MetaContentType]
,[ACL]
,[IsPublish]
,[MetadataJson]
,[NodeType]
,[OwnerId]
,[ObjectId]
,[ObjectType]
,[RelatedObjectIds]
,[RelatedRoleCode]
,[LabelsJson]
,[MetadataContentJson]
,[IsSearchable]
,[RelatedFileId]
,[FileMetadata]
,[CompleteCode]
,[CompleteName]
,[CompletePath]
,[MappedInfoJson]
,[c_left]
,[c_right]
,[c_level]
,[IsDeleted]
,[CreatedByUserId]
,[LastModifiedByUserId]
,[LastModifiedOnDate]
,[CreatedOnDate]
,[WorkflowStatus]
,[WorkflowState]";
        }

        /// <summary>
        /// An empty sort, or exactly "-LastModifiedOnDate", is replaced by "-NodeType,+Name", so a
        /// request for newest-modified-first sorts by node type descending and then by name. Any
        /// other value, such as "+Name", is passed through QueryUtils.FormatSortInput.
        /// </summary>
        private static string BuildSortExpression(NodeQueryModel query)
        {
            var sortExpression = string.Empty;
            if (String.IsNullOrWhiteSpace(query.Sort) || query.Sort.Equals(@"-LastModifiedOnDate"))
            {
                sortExpression = @"-NodeType,+Name";
            }
            else
            {
                sortExpression = QueryUtils.FormatSortInput(query.Sort);
            }

            return sortExpression;
        }
        #endregion
    }
}
