/*
 * Reads and writes object relation rows through the Entity Framework context, with every query
 * scoped to one application id. GetAllAsync and ListAllAsync share BuildQuery for filtering but
 * sort differently: the paged path falls back to a default sort, while the list path passes Sort
 * through as given. Both fill in page size 20 and page 1 when these are missing, and they write
 * those defaults back into the caller's query model. FindAsync reuses ListAllAsync with one id on
 * each side. Deletes and saves commit with SaveChangesAsync before returning the affected
 * entities.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.DB;
using GALREVAN.Framework.DB.Extensions;
using LinqKit;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business.ObjectRelations;

public class ObjectRelationRepository : IObjectRelationRepository
{
    private readonly FileMngDataContext _dbContext;

    public ObjectRelationRepository(FileMngDataContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Removes every relation whose PrimaryId is in the list and returns the removed entities; an
    /// empty list matches no rows, so nothing is removed.
    /// </summary>
    public async Task<IEnumerable<ObjectRelationEntity>> DeleteAsync(Guid applicationId, IEnumerable<string> primaryIds)
    {
        var objectRelations = await _dbContext.ObjectRelations.Where(x => x.ApplicationId == applicationId && primaryIds.Contains(x.PrimaryId)).ToListAsync();
        _dbContext.ObjectRelations.RemoveRange(objectRelations);
        await _dbContext.SaveChangesAsync();
        return objectRelations;
    }

    /// <summary>
    /// Returns null without saving when no row matches all three of application id, primary id and
    /// object id.
    /// </summary>
    public async Task<ObjectRelationEntity?> DeleteAsync(Guid applicationId, string primaryId, string objectId)
    {
        var objectRelation = await _dbContext.ObjectRelations.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && primaryId == x.PrimaryId && objectId == x.ObjectId);
        if (objectRelation == null) return null;
        _dbContext.ObjectRelations.Remove(objectRelation);
        await _dbContext.SaveChangesAsync();
        return objectRelation;
    }

    public async Task<ObjectRelationEntity?> FindAsync(Guid applicationId, string primaryId, string objectId)
    {
        // This reads only the first page of up to 20 rows from ListAllAsync and returns its first
        // row, or null when nothing matches both ids.
        var queryModel = new ObjectRelationQueryModel { PrimaryIds = [primaryId], ObjectIds = [objectId] };
        return (await ListAllAsync(applicationId, queryModel)).FirstOrDefault();
    }

    public async Task<Pagination<ObjectRelationEntity>> GetAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);
        // The defaults are stored on the caller's queryModel, so reusing the same object later
        // keeps PageSize 20 and CurrentPage 1 unless they are reset.
        queryModel.PageSize ??= 20; queryModel.CurrentPage ??= 1;
        var sortExpression = BuildSortExpression(queryModel);
        return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortExpression);
    }

    public async Task<IEnumerable<ObjectRelationEntity>> ListAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel)
    {
        var query = BuildQuery(applicationId, queryModel);
        queryModel.PageSize ??= 20; queryModel.CurrentPage ??= 1;
        // Unlike GetAllAsync, no default sort applies here; a null or blank Sort goes to
        // FormatSortInput unchanged.
        var sortExpression = QueryUtils.FormatSortInput(queryModel.Sort);
        return await query.ListAllAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortExpression);
    }

    /// <summary>
    /// Upserts on the key ApplicationId + PrimaryId + ObjectId. A new item gets the application id
    /// plus create and update tracking; an existing row gets its data fields copied and only update
    /// tracking. Nothing reaches the database until the single save at the end. Example: two
    /// incoming items share a PrimaryId and ObjectId and no row exists yet, so the first is added
    /// and the second overwrites its fields through the Local lookup, and the returned list holds
    /// that one entity twice.
    /// </summary>
    public async Task<IEnumerable<ObjectRelationEntity>> SaveAsync(Guid applicationId, IEnumerable<ObjectRelationEntity> objectRelationEntities, Guid actorId)
    {
        var updated = new List<ObjectRelationEntity>();
        foreach (var relation in objectRelationEntities)
        {
            // Looks among the links this save already added, then in the database, so a later
            // incoming item with the same PrimaryId and ObjectId updates the earlier one.
            var existing = _dbContext.ObjectRelations.Local.FirstOrDefault(x => x.ApplicationId == applicationId && x.PrimaryId == relation.PrimaryId && x.ObjectId == relation.ObjectId)
                ?? await _dbContext.ObjectRelations.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.PrimaryId == relation.PrimaryId && x.ObjectId == relation.ObjectId);
            if (existing == null)
            {
                relation.ApplicationId = applicationId;
                relation.CreateTracking(actorId);
                relation.UpdateTracking(actorId);
                _dbContext.ObjectRelations.Add(relation);
                updated.Add(relation);
            }
            else
            {
                // Only these fields are copied; the stored row's ids, ApplicationId and creation
                // tracking stay as they were.
                existing.Order = relation.Order;
                existing.IsMainRelation = relation.IsMainRelation;
                existing.Status = relation.Status;
                existing.Type = relation.Type;
                existing.Code = relation.Code;
                existing.IsPublish = relation.IsPublish;
                existing.PublishOnDate = relation.PublishOnDate;
                existing.PublishStartDate = relation.PublishStartDate;
                existing.PublishEndDate = relation.PublishEndDate;
                existing.Description = relation.Description;
                existing.PrimaryCode = relation.PrimaryCode;
                existing.ObjectCode = relation.ObjectCode;
                existing.RelatedObjsJson = relation.RelatedObjsJson;
                existing.UpdateTracking(actorId);
                // Update is skipped for a row added earlier in this same loop, so that row stays
                // queued as an insert.
                if (_dbContext.Entry(existing).State != EntityState.Added) _dbContext.ObjectRelations.Update(existing);
                updated.Add(existing);
            }
        }
        await _dbContext.SaveChangesAsync();
        return updated;
    }

    private IQueryable<ObjectRelationEntity> BuildQuery(Guid applicationId, ObjectRelationQueryModel queryModel)
    {
        // Each filter below is optional and is ANDed onto the application-scoped query; a null or
        // empty filter value adds no condition.
        var query = _dbContext.ObjectRelations.Where(x => x.ApplicationId == applicationId);

        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // The search terms are ORed together: with terms "a" and "b", a row matches when its
            // RelatedObjsJson contains either one.
            var predicate = PredicateBuilder.New<ObjectRelationEntity>();
            foreach (var term in queryModel.ListTextSearch)
            {
                predicate = predicate.Or(q => q.RelatedObjsJson.Contains(term));
            }
            query = query.Where(predicate);
        }
        if (queryModel.IsPublish != null)
        {
            query = query.Where(x => x.IsPublish == queryModel.IsPublish);
        }
        // Every date bound is inclusive, so setting From and To to the same instant keeps only
        // rows at exactly that instant.
        if (queryModel.PublishStartDateFrom.HasValue)
        {
            query = query.Where(x => x.PublishStartDate >= queryModel.PublishStartDateFrom);
        }
        if (queryModel.PublishStartDateTo.HasValue)
        {
            query = query.Where(x => x.PublishStartDate <= queryModel.PublishStartDateTo);
        }
        if (queryModel.PublishEndDateFrom.HasValue)
        {
            query = query.Where(x => x.PublishEndDate >= queryModel.PublishEndDateFrom);
        }
        if (queryModel.PublishEndDateTo.HasValue)
        {
            query = query.Where(x => x.PublishEndDate <= queryModel.PublishEndDateTo);
        }
        if (queryModel.PublishOnDateFrom.HasValue)
        {
            query = query.Where(x => x.PublishOnDate >= queryModel.PublishOnDateFrom);
        }
        if (queryModel.PublishOnDateTo.HasValue)
        {
            query = query.Where(x => x.PublishOnDate <= queryModel.PublishOnDateTo);
        }
        if (queryModel.ObjectIds != null && queryModel.ObjectIds.Any())
        {
            // The id lists become membership tests, so a row must match one of the given ObjectIds
            // and, when PrimaryIds is also set, one of those too.
            query = query.Where(x => queryModel.ObjectIds.Contains(x.ObjectId));
        }
        if (queryModel.PrimaryIds != null && queryModel.PrimaryIds.Any())
        {
            query = query.Where(x => queryModel.PrimaryIds.Contains(x.PrimaryId));
        }
        if (!string.IsNullOrEmpty(queryModel.Type))
        {
            query = query.Where(x => queryModel.Type == x.Type);
        }
        return query;
    }

    private static string BuildSortExpression(ObjectRelationQueryModel queryModel)
    {
        var sortExpression = string.Empty;
        // The fixed default sort string is used when Sort is null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(queryModel.Sort)) { sortExpression = QueryUtils.FormatSortInput("-LastModifiedOnDate,-PublishOnDate"); }
        else { sortExpression = QueryUtils.FormatSortInput(queryModel.Sort); }
        return sortExpression;
    }
}
