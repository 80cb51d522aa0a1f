/*
 * Stores and queries relations between nodes for one application at a time. Each method first
 * calls ChangeDatabase for the application and then filters on ApplicationId. GetAllAsync builds a
 * filtered, sorted and paged query, and ListByNodeAsync reuses it. AddAsync fills in keys and
 * defaults before inserting, SaveAsync updates rows that match by Id and hands unknown ids to
 * AddAsync, and DeleteAsync removes only relations owned by the given node. All writes go through
 * the shared qc context and SaveChangesAsync.
 */
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business;

public class NodeRelationsRepository : FileMngBaseRepository<NodeRelationsEntity>, INodeRelationsRepository
{
    public NodeRelationsRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver)
        : base(dbContext, dbConnectionStringResolver)
    {
    }

    public async Task<Pagination<NodeRelationsEntity>> GetAllAsync(Guid applicationId, NodeRelationQuery queryModel)
    {
        // The defaults are written back onto the caller's query object, so an empty query returns
        // page 1 with 20 rows.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
        ChangeDatabase(applicationId);
        // AsNoTracking means the returned entities are detached: changing them and then calling
        // SaveChangesAsync does not persist anything.
        var query = qc.NodeRelationsEntities.AsNoTracking().Where(x => x.ApplicationId == applicationId);
        if (queryModel.NodeId.HasValue)
        {
            query = query.Where(x => x.NodeId == queryModel.NodeId);
        }

        if (!string.IsNullOrEmpty(queryModel.RelationType))
        {
            query = query.Where(x => x.RelationType == queryModel.RelationType);
        }

        // An empty id list is treated like no filter, so it does not match nothing.
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            query = query.Where(x => queryModel.ListId.Contains(x.Id));
        }

        return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, BuildSortExpression(queryModel));
    }

    public async Task<IEnumerable<NodeRelationsEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, string relationType)
    {
        // Only the first page of at most 100 relations is returned, because GetAllAsync defaults
        // the unset CurrentPage to 1. A null relationType skips the type filter.
        var page = await GetAllAsync(applicationId, new NodeRelationQuery { PageSize = 100, NodeId = nodeId, RelationType = relationType });
        return page.Content;
    }

    public async Task<IEnumerable<NodeRelationsEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities)
    {
        ChangeDatabase(applicationId);
        foreach (var relation in nodeRelationsEntities)
        {
            // Only an empty Guid gets a fresh id; an id supplied by the caller is kept.
            relation.Id = relation.Id == Guid.Empty ? Guid.NewGuid() : relation.Id;
            relation.ApplicationId = applicationId;
            // ApplicationId and NodeId come from the arguments and overwrite any values set on the
            // incoming entities. The same objects are returned carrying these changes.
            relation.NodeId = nodeId;
            relation.CreatedOnDate ??= DateTime.UtcNow;
            qc.NodeRelationsEntities.Add(relation);
        }

        await qc.SaveChangesAsync();
        return nodeRelationsEntities;
    }

    public async Task<IEnumerable<NodeRelationsEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeRelationsEntity> nodeRelationsEntities)
    {
        ChangeDatabase(applicationId);
        var saved = new List<NodeRelationsEntity>();
        foreach (var relation in nodeRelationsEntities)
        {
            // This lookup is tracked, so the field assignments below are persisted by the
            // SaveChangesAsync call after the loop.
            var exist = await qc.NodeRelationsEntities.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == relation.Id);
            if (exist == null)
            {
                // A new relation is saved right away by AddAsync's own SaveChangesAsync, before
                // the updates collected in this loop are saved.
                saved.AddRange(await AddAsync(applicationId, nodeId, new[] { relation }));
                continue;
            }

            // Only these fields are copied, so CreatedOnDate and the other columns keep their
            // stored values. The existing relation is reassigned to nodeId.
            exist.NodeId = nodeId;
            exist.RelatedNodeId = relation.RelatedNodeId;
            exist.RelationType = relation.RelationType;
            exist.LastModifiedByUserId = relation.LastModifiedByUserId;
            exist.LastModifiedOnDate = DateTime.UtcNow;
            saved.Add(exist);
        }

        await qc.SaveChangesAsync();
        return saved;
    }

    public async Task<IEnumerable<NodeRelationsEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeRelationIds)
    {
        ChangeDatabase(applicationId);
        // Ids that do not belong to this application and node are skipped without error, and the
        // result lists only the relations actually removed.
        var relations = await qc.NodeRelationsEntities
            .Where(x => x.ApplicationId == applicationId && x.NodeId == nodeId && nodeRelationIds.Contains(x.Id)).ToListAsync();
        qc.NodeRelationsEntities.RemoveRange(relations);
        await qc.SaveChangesAsync();
        return relations;
    }
}
