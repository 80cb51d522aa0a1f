/*
 * Extends the generic repository for WorkContentEntity with lookups, queries and saves, where
 * every method takes the application id first. Reads come as single finds, id lists, full or paged
 * query results, id-only projections and counts, all driven by the same WorkContentQueryModel.
 * Writes take the actor id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.SeedWork;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    public interface IWorkContentRepository : IRepository<WorkContentEntity>
    {
        /// <summary>
        /// Shared message key for a missing work content, so callers can compare against one
        /// constant.
        /// </summary>
        const string Message_WorkContentNotFound = "WorkContentNotFound";

        Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId);

        Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId, bool ignoreCache);

        /// <summary>
        /// Locates a node's work content by its sortOrder position rather than by id.
        /// </summary>
        Task<WorkContentEntity> FindByNodeAndSortOrderAsync(Guid applicationId, Guid nodeId, int sortOrder);

        Task<WorkContentIdObject> FindLatestByNodeAsync(Guid applicationId, Guid nodeId);

        Task<IEnumerable<WorkContentEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> workContentIds);

        Task<IEnumerable<WorkContentEntity>> ListAllAsync(Guid applicationId, WorkContentQueryModel query);
                
        Task<IEnumerable<WorkContentEntity>> ListAllAsync(Guid applicationId, WorkContentQueryModel query, bool ignoreCache);

        Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query);

        Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel queryModel);
        
        Task<int> GetCountAsync(Guid applicationId, WorkContentQueryModel queryModel);

        Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId);

        /// <summary>
        /// Batch save, where actorId is nullable, unlike the single-item save.
        /// </summary>
        Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId);

        Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId);
    }
}
