/*
 * Stores ObjectRelationEntity links keyed by string primary and object ids for each application.
 * It offers batch save with an actor id, single lookups, and plain or paged queries.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business.ObjectRelations
{
    public interface IObjectRelationRepository
    {
        /// <summary>
        /// Bulk delete by primary ids alone, returning the removed relations, while the single
        /// delete needs both ids.
        /// </summary>
        Task<IEnumerable<ObjectRelationEntity>> DeleteAsync(Guid applicationId, IEnumerable<string> primaryIds);
               
        Task<ObjectRelationEntity> DeleteAsync(Guid applicationId, string primaryId, string objectId);

        Task<IEnumerable<ObjectRelationEntity>> SaveAsync(Guid applicationId, IEnumerable<ObjectRelationEntity> objectRelationEntities, Guid actorId);

        Task<ObjectRelationEntity> FindAsync(Guid applicationId, string primaryId, string objectId);

        Task<IEnumerable<ObjectRelationEntity>> ListAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel);

        Task<Pagination<ObjectRelationEntity>> GetAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel);
    }
}
