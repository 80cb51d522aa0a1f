/*
 * Stores and reads a node's metadata rows, always limited to one application. Reads by node filter
 * on NodeId and IsMetadataContent and return untracked rows ordered by SortOrder, then
 * MetaFieldName. Query reads build a parameterised condition under the table alias n and page only
 * on request. Writes run in transactions on one connection. A save deletes and reinserts each row
 * by Id. A replace first deletes a node's rows of the chosen kind, then saves the new set. A
 * delete selects the rows it is about to remove so it can return them. The overloads taking a
 * connection and transaction let callers run these steps inside their own transaction.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// Metadata rows of nodes. Reads by node go through EF Core; query models, the metadata filters and
/// the overloads that take a connection and transaction go through Dapper.
/// The connection GetConnection returns is the context's own and is not disposed here: a disposed
/// SqlConnection forgets its connection string, and the context could not open it again.
/// </summary>
public class MetadataRepository : FileMngBaseRepository<MetadataEntity>, IMetadataRepository
{
    /// <summary>The [Key] that BuildMetadataQuery links to: rows of the alias n are matched on their NodeId.</summary>
    private sealed class MetadataNode
    {
        [Key]
        public Guid NodeId { get; set; }
    }

    public MetadataRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver)
        : base(dbContext, dbConnectionStringResolver)
    {
    }

    /// <summary>
    /// BuildMetadataCondition also puts this bracketed name in place of the [MetadataEntity] name
    /// used in the metadata filter text.
    /// </summary>
    private string TableName => $"[{MetadataEntityTableName}]";

    private IEnumerable<string> Columns => qc.Model.FindEntityType(typeof(MetadataEntity)).GetProperties().Select(x => x.GetColumnName());

    #region Read methods

    public Task<IEnumerable<MetadataEntity>> ListByParentAsync(Guid applicationId, Guid nodeId) => ListAsync(applicationId, x => x.NodeId == nodeId);

    public Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, Guid nodeId, bool isMetadataContent) =>
        ListAsync(applicationId, x => x.NodeId == nodeId && x.IsMetadataContent == isMetadataContent);

    public Task<IEnumerable<MetadataEntity>> ListMetadataContentByFieldNamesAsync(Guid applicationId, Guid nodeId, IEnumerable<string> fieldNames)
    {
        // A null or empty name list matches no rows, unlike the query filters below, where an
        // empty list is simply not applied.
        var names = fieldNames?.ToList() ?? new List<string>();
        return ListAsync(applicationId, x => x.NodeId == nodeId && x.IsMetadataContent && names.Contains(x.MetaFieldName));
    }

    public Task<MetadataEntity> FindMetadataContentByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName) =>
        FindMetadataByFieldNameAsync(applicationId, nodeId, fieldName, true);

    /// <summary>Plain metadata only; FindMetadataContentByFieldNameAsync finds metadata content.</summary>
    public Task<MetadataEntity> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName) =>
        FindMetadataByFieldNameAsync(applicationId, nodeId, fieldName, false);

    /// <summary>
    /// All matches are loaded and the first by SortOrder, then MetaFieldName is kept, so duplicate
    /// field names resolve in that order.
    /// </summary>
    public async Task<MetadataEntity> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName, bool isMetadataContent) =>
        (await ListAsync(applicationId, x => x.NodeId == nodeId && x.IsMetadataContent == isMetadataContent && x.MetaFieldName == fieldName)).FirstOrDefault();

    /// <summary>Rows matching the query; paged only when PageSize is given.</summary>
    public Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, MetadataQuery model) =>
        QueryAsync<MetadataEntity>(applicationId, model, string.Join(",", Columns.Select(x => $"n.[{x}]")), BuildSort(model?.Sort));

    /// <summary>The distinct node ids of the rows matching the query; paged only when PageSize is given.</summary>
    public Task<IEnumerable<Guid>> ListNodeIdsAsync(Guid applicationId, MetadataQuery model) =>
        QueryAsync<Guid>(applicationId, model, $"DISTINCT n.[{nameof(MetadataEntity.NodeId)}]", $"+{nameof(MetadataEntity.NodeId)}");

    #endregion

    #region Write methods

    /// <summary>
    /// isMetadataContent is null here, so all of the node's rows are deleted and each new row keeps
    /// its own IsMetadataContent flag.
    /// </summary>
    public Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<MetadataEntity> metadataEntities) =>
        ReplaceAsync(applicationId, nodeId, null, metadataEntities);

    /// <summary>
    /// Only rows of the given kind are replaced, and every new row is forced to that kind; with
    /// true, the node's plain metadata rows stay.
    /// </summary>
    public Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities) =>
        ReplaceAsync(applicationId, nodeId, isMetadataContent, metadataEntities);

    /// <summary>Adds the rows, or updates those whose Id is already stored.</summary>
    public async Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities)
    {
        var conn = GetConnection(applicationId);
        // An exception before Commit leaves the transaction uncommitted, and disposing it rolls it
        // back.
        using var trans = conn.BeginTransaction();
        await SaveAsync(applicationId, metadataEntities, conn, trans);
        trans.Commit();
        // Returns the sequence passed in, enumerated again rather than re-read. Pass a
        // materialised collection so the returned items are the ones that got their ApplicationId
        // and Id.
        return metadataEntities;
    }

    public async Task SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities, IDbConnection connection, IDbTransaction trans)
    {
        var entities = metadataEntities?.ToList() ?? new List<MetadataEntity>();
        foreach (var entity in entities)
        {
            entity.ApplicationId = applicationId;
            // An empty Id gets a new Guid. A set Id is kept, and its stored row of this
            // application is replaced.
            entity.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
        }

        if (!entities.Any())
        {
            return;
        }

        // A row of another application with the same Id is not replaced: the INSERT then fails.
        var sql = $@"DELETE FROM {TableName} WHERE [ApplicationId] = @ApplicationId AND [Id] = @Id;
INSERT INTO {TableName} ({string.Join(",", Columns.Select(x => $"[{x}]"))}) VALUES ({string.Join(",", Columns.Select(x => "@" + x))})";
        // Dapper runs the DELETE and INSERT once per entity, in list order, so three entities mean
        // three round trips. Two entities with one Id leave only the later, because its DELETE
        // removes the earlier insert. Every mapped column comes from the entity, so no value of a
        // replaced row survives.
        await connection.ExecuteAsync(sql, entities, trans);
    }

    public Task<IEnumerable<MetadataEntity>> DeleteMetadataByNodeAsync(Guid applicationId, IEnumerable<Guid> nodeIds) =>
        DeleteMetadataByNodeAsync(applicationId, nodeIds, null);

    public async Task<IEnumerable<MetadataEntity>> DeleteMetadataByNodeAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool? isMetadataContent)
    {
        var conn = GetConnection(applicationId);
        using var trans = conn.BeginTransaction();
        var deleted = await DeleteMetadataByNodeAsync(applicationId, nodeIds, isMetadataContent, conn, trans);
        trans.Commit();
        return deleted;
    }

    /// <summary>Deletes the nodes' rows (of one kind when isMetadataContent is given) and returns them.</summary>
    public async Task<IEnumerable<MetadataEntity>> DeleteMetadataByNodeAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool? isMetadataContent,
        IDbConnection connection, IDbTransaction trans)
    {
        // Duplicate ids are dropped. With none left, no SQL runs and an empty list is returned.
        var ids = nodeIds?.Distinct().ToList() ?? new List<Guid>();
        if (!ids.Any())
        {
            return new List<MetadataEntity>();
        }

        var condition = "[ApplicationId] = @ApplicationId AND [NodeId] IN @NodeIds" +
                        (isMetadataContent.HasValue ? " AND [IsMetadataContent] = @IsMetadataContent" : string.Empty);
        var parameters = new { ApplicationId = applicationId, NodeIds = ids, IsMetadataContent = isMetadataContent };
        // The rows are read before the DELETE, with the same condition and in the same
        // transaction, so the caller gets them as they were before removal.
        var deleted = await connection.QueryAsync<MetadataEntity>(
            $"SELECT {string.Join(",", Columns.Select(x => $"[{x}]"))} FROM {TableName} WHERE {condition}", parameters, trans);
        await connection.ExecuteAsync($"DELETE FROM {TableName} WHERE {condition}", parameters, trans);
        return deleted.ToList();
    }

    #endregion

    #region Helpers

    private async Task<IEnumerable<MetadataEntity>> ListAsync(Guid applicationId, System.Linq.Expressions.Expression<Func<MetadataEntity, bool>> predicate)
    {
        ChangeDatabase(applicationId);
        // Every read is limited to the application, whatever the predicate. Rows come back
        // untracked, so changing them saves nothing; writes go through SaveAsync.
        return await qc.MetadataEntities.AsNoTracking()
            .Where(x => x.ApplicationId == applicationId).Where(predicate)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.MetaFieldName).ToListAsync();
    }

    /// <summary>Replaces the node's rows (of one kind when isMetadataContent is given) with the given ones, in one transaction.</summary>
    private async Task<IEnumerable<MetadataEntity>> ReplaceAsync(Guid applicationId, Guid nodeId, bool? isMetadataContent, IEnumerable<MetadataEntity> metadataEntities)
    {
        var entities = metadataEntities?.ToList() ?? new List<MetadataEntity>();
        foreach (var entity in entities)
        {
            // NodeId is forced onto every entity, so rows passed in for another node move to this
            // one.
            entity.NodeId = nodeId;
            entity.IsMetadataContent = isMetadataContent ?? entity.IsMetadataContent;
        }

        var conn = GetConnection(applicationId);
        using var trans = conn.BeginTransaction();
        // Delete runs before save, because saving first would let this node-wide delete remove the
        // new rows too. An empty list therefore leaves the node with no rows of that kind. Worked
        // case: a node has three content rows and two plain rows, and saving [a] with true leaves
        // a and the two plain rows.
        await DeleteMetadataByNodeAsync(applicationId, new[] { nodeId }, isMetadataContent, conn, trans);
        await SaveAsync(applicationId, entities, conn, trans);
        trans.Commit();
        return entities;
    }

    private async Task<IEnumerable<T>> QueryAsync<T>(Guid applicationId, MetadataQuery model, string columns, string sort)
    {
        // A null model becomes an empty query, leaving only the application filter.
        model ??= new MetadataQuery();
        var parameters = new Dictionary<string, object>();
        var condition = BuildMetadataCondition(applicationId, model, parameters);
        var table = $"{TableName} n";
        var conn = GetConnection(applicationId);
        return model.PageSize.HasValue
            ? await conn.GetListAsync<T>(table, columns, condition, parameters, model.CurrentPage ?? 1, model.PageSize.Value, sort)
            : await conn.QueryAsync<T>(tableName: table, sqlSelectColumns: columns, sqlConditions: condition, conditionParameters: parameters, sortExpression: sort);
    }

    private string BuildMetadataCondition(Guid applicationId, MetadataQuery model, Dictionary<string, object> parameters)
    {
        // BuildMetadataQuery refers to @ApplicationIds as a list.
        parameters.Add("@ApplicationIds", new[] { applicationId });
        var condition = "n.[ApplicationId] IN @ApplicationIds";
        // Empty lists are skipped rather than matching nothing, and ids are de-duplicated before
        // binding.
        if (model.NodeIds != null && model.NodeIds.Any())
        {
            condition += " AND n.[NodeId] IN @NodeIds";
            parameters.Add("@NodeIds", model.NodeIds.Distinct().ToList());
        }

        if (model.ListId != null && model.ListId.Any())
        {
            condition += " AND n.[Id] IN @ListId";
            parameters.Add("@ListId", model.ListId.Distinct().ToList());
        }

        if (model.IsMetadataContent.HasValue)
        {
            condition += " AND n.[IsMetadataContent] = @IsMetadataContent";
            parameters.Add("@IsMetadataContent", model.IsMetadataContent.Value);
        }

        if (model.MetaDataQueries != null && model.MetaDataQueries.Any())
        {
            var filter = model.BuildMetadataQuery<MetadataNode>(parameters);
            if (!string.IsNullOrEmpty(filter))
            {
                // Parentheses keep an OR inside the generated filter from escaping the AND chain.
                condition += $" AND ({filter.Replace($"[{nameof(MetadataEntity)}]", TableName)})";
            }
        }

        return condition;
    }

    /// <summary>The sort given; SortOrder then MetaFieldName without one.</summary>
    private string BuildSort(string sort)
    {
        // This default matches the order ListAsync uses, so node reads and query reads list rows
        // alike.
        return string.IsNullOrWhiteSpace(sort) ? $"+{nameof(MetadataEntity.SortOrder)},+{nameof(MetadataEntity.MetaFieldName)}" : QueryUtils.FormatSortInput(sort);
    }

    #endregion
}
