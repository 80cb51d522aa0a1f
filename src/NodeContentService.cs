/*
 * Prepares node content entities for storage and passes every call on to INodeContentRepository.
 * Reads and deletes go straight through. Adds and saves first run FillNodeContentEntityIfNeeded,
 * which ties each entity to the given application and node, gives it an id if it has none and
 * records the acting user. The repository's SQL reads these values from the entity, so the rows it
 * writes match the route arguments.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeContentService : INodeContentService
    {
        private readonly INodeContentRepository _nodeContentRepository;
        public NodeContentService(INodeContentRepository nodeContentRepository)
        {
            _nodeContentRepository = nodeContentRepository;
        }
        public Task<Pagination<NodeContentEntity>> GetAllAsync(Guid applicationId, NodeContentQueryModel model)
        {
            return _nodeContentRepository.GetAllAsync(applicationId, model);
        }
        public Task<IEnumerable<NodeContentEntity>> ListAllAsync(Guid applicationId, NodeContentQueryModel queryModel)
        {
            return _nodeContentRepository.ListAllAsync(applicationId, queryModel);
        }
        public Task<int> GetCountAsync(Guid applicationId, NodeContentQueryModel model)
        {
            return _nodeContentRepository.GetCountAsync(applicationId, model);
        }
        public Task<IEnumerable<NodeContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId)
        {
            return _nodeContentRepository.ListByNodeAsync(applicationId, nodeId);
        }

        public Task<IEnumerable<NodeContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, string contentType)
        {
            return _nodeContentRepository.ListByNodeAsync(applicationId, nodeId, contentType);
        }

        public Task<NodeContentEntity> FindAsync(Guid applicationId, Guid nodeId, Guid contentId)
        {
            return _nodeContentRepository.FindAsync(applicationId, nodeId, contentId);
        }

        public Task<NodeContentEntity> AddAsync(Guid applicationId, Guid nodeId, NodeContentEntity nodeContentEntity, RequestUser actor)
        {
            FillNodeContentEntityIfNeeded(nodeContentEntity, applicationId, nodeId, "" ,actor);
            return _nodeContentRepository.AddAsync(applicationId, nodeId, nodeContentEntity);
        }
        public Task<IEnumerable<NodeContentEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeContentEntity> nodeContentEntities, RequestUser actor)
        {

            FillNodeContentEntityIfNeeded(nodeContentEntities, applicationId, nodeId, "", actor);
            return _nodeContentRepository.AddAsync(applicationId, nodeId, nodeContentEntities);
        }

        public Task<IEnumerable<NodeContentEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<NodeContentEntity> nodeContentEntities, RequestUser actor)
        {

            FillNodeContentEntityIfNeeded(nodeContentEntities, applicationId, nodeId, "", actor);
            return _nodeContentRepository.SaveAsync(applicationId, nodeId, nodeContentEntities);
        }

        public Task<IEnumerable<NodeContentEntity>> DeleteAsync(Guid applicationId, Guid nodeId, IEnumerable<Guid> nodeContentIds)
        {
            return _nodeContentRepository.DeleteAsync(applicationId, nodeId, nodeContentIds);
        }

        #region private method to manage Content fields

        /// <summary>
        /// Applies the single-entity fill to each item in place, and the caller then hands those
        /// same objects to the repository, so the fill must run before the write.
        /// </summary>
        protected virtual void FillNodeContentEntityIfNeeded(
            IEnumerable<NodeContentEntity> nodeContentEntities,
            Guid applicationId, Guid nodeId, string contentType,
            RequestUser actor)
        {

            foreach (var nodeContentEntity in nodeContentEntities)
            {
                FillNodeContentEntityIfNeeded(nodeContentEntity, applicationId, nodeId, contentType, actor);
            }
        }
        protected virtual void FillNodeContentEntityIfNeeded(
            NodeContentEntity nodeContentEntity,
            Guid applicationId, Guid nodeId, string contentType,
            RequestUser actor)
        {
            // An existing Id is kept, which lets SaveAsync's MERGE update that row; only
            // Guid.Empty gets a new one.
            if (nodeContentEntity.Id == Guid.Empty)
            {
                nodeContentEntity.Id = Guid.NewGuid();
            }
            // These are always overwritten from the arguments, so a caller cannot place content
            // under another application or node through these fields.
            nodeContentEntity.ApplicationId = applicationId;
            nodeContentEntity.NodeId = nodeId;

            // Both tracking calls run on every add and save with actor.UserId, so a null actor
            // throws here before anything is written.
            nodeContentEntity.CreateTracking(actor.UserId);
            nodeContentEntity.UpdateTracking(actor.UserId);

            // A set ContentType is kept. A null or empty one takes the passed value, and since the
            // callers pass "", a null becomes an empty string.
            if (string.IsNullOrEmpty(nodeContentEntity.ContentType))
            {
                nodeContentEntity.ContentType = contentType;
            }
        }
        #endregion
    }
}
