/*
 * Mirrors the object relation repository method for method, but exchanges ObjectRelationModel
 * values instead of entities, so its callers work with models.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business.ObjectRelations
{
    public interface IObjectRelationService
    {
        Task<IEnumerable<ObjectRelationModel>> DeleteAsync(Guid applicationId, IEnumerable<string> primaryIds);
               
        Task<ObjectRelationModel> DeleteAsync(Guid applicationId, string primaryId, string objectId);

        /// <summary>
        /// Saves a batch of relation models and records the actor id.
        /// </summary>
        Task<IEnumerable<ObjectRelationModel>> SaveAsync(Guid applicationId, IEnumerable<ObjectRelationModel> objectRelationEntities, Guid actorId);

        Task<ObjectRelationModel> FindAsync(Guid applicationId, string primaryId, string objectId);

        Task<IEnumerable<ObjectRelationModel>> ListAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel);

        Task<Pagination<ObjectRelationModel>> GetAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel);
    }
}
