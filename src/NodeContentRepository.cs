/*
 * Reads and writes node content rows for one application, using Dapper SQL against the table
 * mapped to NodeContentEntity and opening a connection per call through
 * GetConnection(applicationId). The query paths share one pipeline. BuildQueryExpression turns a
 * NodeContentQueryModel into a WHERE fragment and fills a parameter dictionary,
 * BuildSortExpression picks the order, and BuildSelectAllColumns supplies the column list. The
 * paging, listing or counting helpers then run the SQL. Every read and delete condition starts
 * with the application id, so rows of other applications are never matched. Writes send one INSERT
 * or MERGE per entity and return the input sequence as the result.
 */
using Dapper;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.IdentityModel.Tokens;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using System.Data;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Relies on FileMngBaseRepository for GetConnection and the default BuildSortExpression; this
    /// class overrides the sort default and the keyword search.
    /// </summary>
    public class NodeContentRepository : FileMngBaseRepository<NodeContentEntity>, INodeContentRepository
    {
        /// <summary>
        /// The name is read from the Entity Framework Core mapping for NodeContentEntity on every
        /// access, so the SQL follows the configured table name.
        /// </summary>
        private string TableName { get => qc.Model.FindEntityType(typeof(NodeContentEntity)).GetTableName(); }

        public NodeContentRepository(
            FileMngDataContext dbContext,
            IDbConnectionStringResolver dbConnectionStringResolver)
            : base(dbContext, dbConnectionStringResolver) { }

        #region Overrides

        /// <summary>
        /// Missing paging values default to page 1 and 20 rows and are written back into the
        /// caller's queryModel. The method then builds the filter and sort and runs a paged query
        /// that returns a Pagination result.
        /// </summary>
        public async Task<Pagination<NodeContentEntity>> GetAllAsync(Guid applicationId, NodeContentQueryModel queryModel)
        {
            queryModel.PageSize = queryModel.PageSize ?? 20;
            queryModel.CurrentPage = queryModel.CurrentPage ?? 1;

            #region Build Expression 

            // The dictionary collects the @-named values that BuildQueryExpression and
            // BuildSearchExpression reference, so it must travel with the expression it was filled
            // for.
            var conditionParameters = new Dictionary<string, object>();
            var queryExpression = BuildQueryExpression(applicationId, queryModel, conditionParameters);
            var sortExpression = BuildSortExpression(queryModel);
            #endregion

            using var conn = GetConnection(applicationId);
            return await conn.GetPagedAsync<NodeContentEntity>(
                tableName: this.TableName,
                sqlSelectColumns: BuildSelectAllColumns(),
                sqlConditions: queryExpression,
                conditionParameters: conditionParameters,
                currentPage: queryModel.CurrentPage.Value,
                pageSize: queryModel.PageSize.Value,
                sort: sortExpression);
        }

        /// <summary>
        /// Uses the same filter as GetAllAsync but no sort, so it counts every matching row;
        /// PageSize and CurrentPage on the model are ignored here.
        /// </summary>
        public async Task<int> GetCountAsync(Guid applicationId, NodeContentQueryModel queryModel)
        {
            #region Build Expression 

            var conditionParameters = new Dictionary<string, object>();
            var queryExpression = BuildQueryExpression(applicationId, queryModel, conditionParameters);
            #endregion

            using var conn = GetConnection(applicationId);
            return await GetCountAsync(conn, TableName, queryExpression, conditionParameters);
        }

        /// <summary>
        /// Applies the same defaults and filter as GetAllAsync, but returns a plain sequence
        /// through the private ListAllAsync overload instead of a Pagination wrapper.
        /// </summary>
        public async Task<IEnumerable<NodeContentEntity>> ListAllAsync(Guid applicationId, NodeContentQueryModel queryModel)
        {
            queryModel.PageSize = queryModel.PageSize ?? 20;
            queryModel.CurrentPage = queryModel.CurrentPage ?? 1;

            var conditionParameters = new Dictionary<string, object>();
            var queryExpression = BuildQueryExpression(applicationId, queryModel, conditionParameters);
            var sortExpression = BuildSortExpression(queryModel);
            var sqlSelectAllColumns = BuildSelectAllColumns();
            using var conn = GetConnection(applicationId);
            return await ListAllAsync(
                dbConnection: conn,
                tableName: TableName,
                sqlSelectColumns: sqlSelectAllColumns,
                sqlConditions: queryExpression,
                conditionParameters: conditionParameters,
                currentPage: queryModel.CurrentPage.Value,
                pageSize: queryModel.PageSize.Value,
                sortExpression: sortExpression);
        }
        #endregion

        #region Custom query

        /// <summary>
        /// CurrentPage stays null here and ListAllAsync sets it to 1, so this asks for the first
        /// page with a page size of 100 for the node.
        /// </summary>
        public Task<IEnumerable<NodeContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId)
        {
            var queryModel = new NodeContentQueryModel
            {
                PageSize = 100,
                NodeId = nodeId,
            };
            return ListAllAsync(applicationId, queryModel);
        }
        /// <summary>
        /// Adds a ContentType filter. A null or empty contentType is skipped by
        /// BuildQueryExpression, so this then behaves like the two-argument overload.
        /// </summary>
        public Task<IEnumerable<NodeContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, string contentType)
        {
            var queryModel = new NodeContentQueryModel
            {
                PageSize = 100,
                NodeId = nodeId,
                ContentType = contentType,
            };
            return ListAllAsync(applicationId, queryModel);
        }

        /// <summary>
        /// TOP (1) with QueryFirstOrDefaultAsync yields null when no row has this id within the
        /// application.
        /// </summary>
        public async Task<NodeContentEntity> FindAsync(Guid applicationId, Guid contentId)
        {
            string sqlCommand = $@"
SELECT TOP (1)
    {BuildSelectAllColumns()}
FROM {TableName} 
WHERE 
    [ApplicationId] = @ApplicationId AND 
    [Id] = @Id
";
            using var conn = GetConnection(applicationId);
            return await conn.QueryFirstOrDefaultAsync<NodeContentEntity>(sqlCommand, new { ApplicationId = applicationId, Id = contentId });
        }
        /// <summary>
        /// Also requires the row to belong to nodeId, so a content id stored under another node
        /// returns null.
        /// </summary>
        public async Task<NodeContentEntity> FindAsync(Guid applicationId, Guid nodeId, Guid contentId)
        {
            string sqlCommand = $@"
SELECT TOP (1)
    {BuildSelectAllColumns()}
FROM {TableName} 
WHERE 
    [ApplicationId] = @ApplicationId AND 
    [NodeId] = @NodeId AND 
    [Id] = @Id
";
            using var conn = GetConnection(applicationId);
            return await conn.QueryFirstOrDefaultAsync<NodeContentEntity>(sqlCommand,
                new { ApplicationId = applicationId, NodeId=nodeId, Id = contentId });
        }
        #endregion
        #region Update by SQL

        /// <summary>
        /// Wraps the entity in a one-item array and returns the first item of the batch result,
        /// which is the same instance that was passed in.
        /// </summary>
        public async Task<NodeContentEntity> AddAsync(Guid applicationId, Guid nodeId, NodeContentEntity nodeContentEntity)
        {
            return (await AddAsync(applicationId,nodeId, new[] { nodeContentEntity })).FirstOrDefault();

        }
        /// <summary>
        /// Each entity is inserted by its own statement on one connection with no transaction, so
        /// if one insert throws, the rows before it stay written. ApplicationId and NodeId come
        /// from each entity, not from the arguments, so callers must fill them first;
        /// NodeContentService does this.
        /// </summary>
        public async Task<IEnumerable<NodeContentEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeContentEntity> nodeContentEntities)
        {
            using var conn = GetConnection(applicationId);
            foreach (var model in nodeContentEntities)
            {
                var sqlCommand = "INSERT INTO " + TableName + @"
    ([Id]
    ,[ApplicationId]
    ,[NodeId]
    ,[ParagraphContent]
    ,[CreatedByUserId]
    ,[LastModifiedByUserId]
    ,[LastModifiedOnDate]
    ,[ContentType]
    ,[CreatedOnDate]) 
VALUES (@Id
    ,@ApplicationId
    ,@NodeId
    ,@ParagraphContent
    ,@CreatedByUserId
    ,@LastModifiedByUserId
    ,@LastModifiedOnDate
    ,@ContentType
    ,@CreatedOnDate
)";
                await conn.ExecuteAsync(
                    sqlCommand,
                    new
                    {
                        Id = model.Id,
                        ApplicationId = model.ApplicationId,
                        NodeId = model.NodeId,
                        ParagraphContent = model.ParagraphContent,
                        CreatedByUserId = model.CreatedByUserId,
                        LastModifiedByUserId = model.LastModifiedByUserId,
                        LastModifiedOnDate = model.LastModifiedOnDate,
                        ContentType = model.ContentType,
                        CreatedOnDate = model.CreatedOnDate,
                    });
            }
            // Returns the input sequence itself; nothing is read back from the database.
            return nodeContentEntities;
        }


        /// <summary>
        /// Upserts each entity by Id. MERGE updates every column of an existing row, including
        /// CreatedByUserId and CreatedOnDate, or inserts a new row when the Id is absent. As in
        /// AddAsync, rows are written one statement at a time.
        /// </summary>
        public async Task<IEnumerable<NodeContentEntity>> SaveAsync(
    Guid applicationId,
    Guid nodeId,
    IEnumerable<NodeContentEntity> nodeContentEntities)
        {
            using var conn = GetConnection(applicationId);
            foreach (var model in nodeContentEntities)
            {
                var sqlCommand = @"
MERGE " + TableName + @" AS target
    USING (SELECT 
            @Id AS Id,
            @ApplicationId AS ApplicationId,
            @NodeId AS NodeId,
            @ParagraphContent AS ParagraphContent,
            @CreatedByUserId AS CreatedByUserId,
            @LastModifiedByUserId AS LastModifiedByUserId,
            @ContentType AS ContentType,
            @LastModifiedOnDate AS LastModifiedOnDate,
            @CreatedOnDate AS CreatedOnDate) AS source
    ON target.Id = source.Id
    WHEN MATCHED THEN 
        UPDATE SET 
            target.ApplicationId = source.ApplicationId,
            target.NodeId = source.NodeId,
            target.ParagraphContent = source.ParagraphContent,
            target.CreatedByUserId = source.CreatedByUserId,
            target.ContentType = source.ContentType,
            target.LastModifiedByUserId = source.LastModifiedByUserId,
            target.LastModifiedOnDate = source.LastModifiedOnDate,
            target.CreatedOnDate = source.CreatedOnDate
    WHEN NOT MATCHED THEN
        INSERT ([Id], ApplicationId, NodeId, ParagraphContent, ContentType,CreatedByUserId, LastModifiedByUserId, LastModifiedOnDate, CreatedOnDate)
        VALUES (source.Id, source.ApplicationId, source.NodeId, source.ParagraphContent,source.ContentType, source.CreatedByUserId, source.LastModifiedByUserId, source.LastModifiedOnDate, source.CreatedOnDate);
";
                await conn.ExecuteAsync(
                    sqlCommand,
                    new
                    {
                        Id = model.Id,
                        ApplicationId = model.ApplicationId,
                        NodeId = model.NodeId,
                        ParagraphContent = model.ParagraphContent,
                        CreatedByUserId = model.CreatedByUserId,
                        LastModifiedByUserId = model.LastModifiedByUserId,
                        LastModifiedOnDate = model.LastModifiedOnDate,
                        ContentType = model.ContentType,
                        CreatedOnDate = model.CreatedOnDate
                    });
            }

            return nodeContentEntities;
        }

        /// <summary>
        /// Deletes the listed ids within the application, and within nodeId unless it is
        /// Guid.Empty. With Guid.Empty, matching ids under any node of the application are deleted.
        /// </summary>
        public async Task<IEnumerable<NodeContentEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeContentIds)
        {
            var conditionParameters = new Dictionary<string, object>();
            var sqlConditions = "[ApplicationId] = @ApplicationId AND ";
            conditionParameters.TryAdd("@ApplicationId", applicationId);
            if (nodeId != Guid.Empty)
            {
                sqlConditions += "[NodeId] = @NodeId AND ";
                conditionParameters.TryAdd("@NodeId", nodeId);
            }
            sqlConditions += "Id IN @ListId";
            // All ids are bound to the single @ListId key as one list, and ToList materializes the
            // sequence once before it is handed over.
            conditionParameters.TryAdd("@ListId", nodeContentIds.ToList());

            using var conn = GetConnection(applicationId);
            return await conn.DeleteAsync<NodeContentEntity>(TableName, BuildSelectAllColumns(), sqlConditions, conditionParameters);
        }
        #endregion

        #region Build Query Methods 
        /// <summary>
        /// One column list is shared by the find, list, paging and delete queries, so an override
        /// changes the columns read by all of them at once. The names must match NodeContentEntity
        /// properties for Dapper to map them.
        /// </summary>
        protected virtual string BuildSelectAllColumns()
        {
            return $@"[Id]
,[ApplicationId]
,[NodeId]
,[ParagraphContent]
,[CreatedByUserId]
,[ContentType]
,[LastModifiedByUserId]
,[LastModifiedOnDate]
,[CreatedOnDate]";
        }

        

        private string BuildQueryExpression(
            Guid applicationId,
            NodeContentQueryModel queryModel,
            Dictionary<string, object> conditionParameters)
        {
            var expression = "[ApplicationId] = @ApplicationId ";
            conditionParameters.TryAdd("@ApplicationId", applicationId);

            #region  Find by ids 
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                // Each id gets its own numbered parameter. For two ids the loop builds
                // ",@ListId0,@ListId1", and Substring(1) drops the leading comma to give
                // "@ListId0,@ListId1".
                var ids = string.Empty;
                for (int i = 0; i < queryModel.ListId.Count(); i++)
                {
                    ids += $",@ListId{i}";
                    conditionParameters.TryAdd($"@ListId{i}", queryModel.ListId.ElementAt(i));
                }
                expression += $" AND ([{nameof(NodeContentEntity.Id)}] IN ({ids.Substring(1, ids.Length - 1)})) ";
            }
            #endregion

            #region  Find By keywords
            if (queryModel.Id != null)
            {
                expression += $" AND [Id]=@Id ";
                conditionParameters.TryAdd("@Id", queryModel.Id.Value);
            }
            // FullTextSearch and ListTextSearch each add their own bracketed OR group, so when
            // both are set a row must match one keyword from each group.
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var sqlTextSearch = BuildSearchExpression(new[] { queryModel.FullTextSearch }, conditionParameters);
                expression = expression + " AND (" + sqlTextSearch + ")";
            }
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var sqlTextSearch = BuildSearchExpression(queryModel.ListTextSearch, conditionParameters);
                expression = expression + " AND (" + sqlTextSearch + ")";
            }

            // A Guid.Empty node id is treated like no node filter.
            if (queryModel.NodeId != null && queryModel.NodeId != Guid.Empty)
            {
                expression += $@" AND ([NodeId]=@NodeId) ";
                conditionParameters.TryAdd("@NodeId", queryModel.NodeId);
            }

            // A null or empty ContentType adds no condition, so content of every type is returned.
            if (!string.IsNullOrEmpty(queryModel.ContentType))
            {
                expression += $@" AND ([ContentType]=@ContentType) ";
                conditionParameters.TryAdd("@ContentType", queryModel.ContentType);
            }

            #endregion
            return expression;
        }

        /// <summary>
        /// These thin wrappers over the framework's count and list extensions take the connection
        /// that the public method opened and disposes.
        /// </summary>
        private async Task<int> GetCountAsync(IDbConnection dbConnection, string tableName, string sqlConditions, Dictionary<string, object> conditionParameters)
        {
            return await dbConnection.GetCountAsync(tableName, sqlConditions, conditionParameters);
        }

        private async Task<IEnumerable<NodeContentEntity>> ListAllAsync(
            IDbConnection dbConnection,
            string tableName, string sqlSelectColumns, string sqlConditions,
            Dictionary<string, object> conditionParameters,
            int currentPage, int pageSize, string sortExpression)
        {
            return await dbConnection.GetListAsync<NodeContentEntity>(
                 tableName: tableName,
                 sqlSelectColumns: sqlSelectColumns,
                 sqlConditions: sqlConditions,
                 conditionParameters: conditionParameters,
                 currentPage: currentPage, pageSize: pageSize, sort: sortExpression);

        }
        /// <summary>
        /// The default applies only when Sort is blank; any other Sort value goes to the base class
        /// unchanged.
        /// </summary>
        protected override string BuildSortExpression(PaginationRequest queryModel)
        {
            // if no sort direction, sort by ParagraphContent descending
            if (string.IsNullOrWhiteSpace(queryModel.Sort))
            {
                return $"-{nameof(NodeContentEntity.ParagraphContent)}";
            }
            return base.BuildSortExpression(queryModel);
        }

        protected override string BuildSearchExpression(IEnumerable<string> keywords, Dictionary<string, object> conditionParameters)
        {
            // A paragraph matches when its text holds one of the keywords, each in its own parameter.
            var searchableFields = new[] { nameof(NodeContentEntity.ParagraphContent) };
            var conditions = new List<string>();
            foreach (var keyword in keywords)
            {
                // Naming the key after the dictionary's current count keeps it unique across
                // calls. With @ApplicationId and @Id already present, the first keyword becomes
                // @ParagraphSearch2 and the next @ParagraphSearch3. Add, unlike the TryAdd calls
                // elsewhere, throws on a repeated key.
                var parameterKey = $"@ParagraphSearch{conditionParameters.Count}";
                conditionParameters.Add(parameterKey, keyword);
                conditions.Add(searchableFields.BuildContainsQueryString(parameterKey));
            }
            // An empty keyword list yields an empty string; the callers only call this when they
            // have at least one keyword.
            return string.Join(" OR", conditions);
        }

        #endregion

    }
}
