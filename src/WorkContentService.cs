/*
 * Passes work content lookup, listing, saving and deletion to the repository, and each call
 * carries the application id. The only logic of its own is in the convenience overloads: one
 * writes the node id into the caller's query, one builds a default query, and the single-item save
 * wraps the entity in a one-element batch.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Pairs an application id with a work content id, returned when full entities are not needed.
    /// </summary>
    public class WorkContentIdObject
    {
        public Guid ApplicationId { get; set; }
        public Guid Id { get; set; }
    }

    public class WorkContentService : IWorkContentService
    {
        private readonly IWorkContentRepository _workContentRepository;

        public WorkContentService(IWorkContentRepository workContentRepository)
        {
            _workContentRepository = workContentRepository;
        }

        public virtual Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId)
        {
            return _workContentRepository.FindAsync(applicationId, workContentId);
        }

        public virtual Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId, bool ignoreCache)
        {
            return _workContentRepository.FindAsync(applicationId, workContentId, ignoreCache);
        }

        public virtual Task<WorkContentIdObject> FindLastestByNodeAsync(Guid applicationId, Guid nodeId)
        {
            return _workContentRepository.FindLatestByNodeAsync(applicationId, nodeId);
        }

        public virtual async Task<IEnumerable<WorkContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, WorkContentQueryModel query)
        {
            // The caller's query object is changed in place, so any NodeId it already held is
            // overwritten by the argument.
            query.NodeId = nodeId;

            return await _workContentRepository.ListAllAsync(applicationId, query);
        }

        public virtual async Task<IEnumerable<WorkContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId)
        {
            // Default listing for a node: a page size of 20 and no other filters.
            var query = new WorkContentQueryModel
            {
                ApplicationId = applicationId,
                NodeId = nodeId,
                PageSize = 20
            };

            return await _workContentRepository.ListAllAsync(applicationId, query);
        }

        public virtual Task<IEnumerable<WorkContentEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> workContentIds)
        {
            return _workContentRepository.ListByIdsAsync(applicationId, workContentIds);
        }

        public virtual Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query)
        {
            return _workContentRepository.GetAllAsync(applicationId, query);
        }

        public virtual async Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId)
        {
            // Wraps the entity in a one-element batch and returns the first saved entity, or null
            // if the repository returns none.
            return (await SaveAsync(applicationId, new[] { workContent }, actorId)).FirstOrDefault();
        }

        public virtual Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId)
        {
            // The actor id is nullable here, while the single-item overload always supplies one.
            return _workContentRepository.SaveAsync(applicationId, workContents, actorId);
        }

        public virtual Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId)
        {
            // Returns whatever entity the repository gives back for the deletion.
            return _workContentRepository.DeleteAsync(applicationId, workContentId, actorId);
        }

        public virtual Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel queryModel)
        {
            return _workContentRepository.ListIdObjectsAsync(applicationId, queryModel);
        }
    }
}
