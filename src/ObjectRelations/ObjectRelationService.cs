/*
 * Exposes object relations as models by passing each call straight to the repository, mapping
 * entities to ObjectRelationModel with AutoMap, and mapping models to entities for saves. No
 * filtering, checks or defaults are added at this level. The query model passed to GetAllAsync or
 * ListAllAsync may come back with page defaults that the repository filled in.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business.ObjectRelations;

public class ObjectRelationService : IObjectRelationService
{
    private readonly IObjectRelationRepository _objectRelationRepository;

    public ObjectRelationService(IObjectRelationRepository objectRelationRepository)
    {
        _objectRelationRepository = objectRelationRepository;
    }

    public async Task<IEnumerable<ObjectRelationModel>> DeleteAsync(Guid applicationId, IEnumerable<string> primaryIds)
    {
        // The null-conditional ToList avoids a NullReferenceException at this point if the
        // repository returns null.
        return ((await _objectRelationRepository.DeleteAsync(applicationId, primaryIds))?.ToList()).AutoMap<ObjectRelationEntity, ObjectRelationModel>();
    }

    public async Task<ObjectRelationModel?> DeleteAsync(Guid applicationId, string primaryId, string objectId)
    {
        // A null from the repository, meaning no matching row, is passed to AutoMap rather than
        // checked here.
        return (await _objectRelationRepository.DeleteAsync(applicationId, primaryId, objectId)).AutoMap<ObjectRelationEntity, ObjectRelationModel>();
    }

    public async Task<ObjectRelationModel?> FindAsync(Guid applicationId, string primaryId, string objectId)
    {
        return (await _objectRelationRepository.FindAsync(applicationId, primaryId, objectId)).AutoMap<ObjectRelationEntity, ObjectRelationModel>();
    }

    public async Task<Pagination<ObjectRelationModel>> GetAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel)
    {
        return (await _objectRelationRepository.GetAllAsync(applicationId, queryModel)).AutoMap<ObjectRelationEntity, ObjectRelationModel>();
    }

    public async Task<IEnumerable<ObjectRelationModel>> ListAllAsync(Guid applicationId, ObjectRelationQueryModel queryModel)
    {
        return ((await _objectRelationRepository.ListAllAsync(applicationId, queryModel))?.ToList()).AutoMap<ObjectRelationEntity, ObjectRelationModel>();
    }

    public async Task<IEnumerable<ObjectRelationModel>> SaveAsync(Guid applicationId, IEnumerable<ObjectRelationModel> objectRelationModels, Guid actorId)
    {
        // Models become entities before the repository upsert. Because the mapped result is
        // returned, callers see the stored values, including the ApplicationId and tracking fields
        // the repository set and fields copied onto existing rows.
        var objectRelationEntities = (objectRelationModels?.ToList()).AutoMap<ObjectRelationModel, ObjectRelationEntity>()!;
        var result = await _objectRelationRepository.SaveAsync(applicationId, objectRelationEntities, actorId);
        return (result?.ToList()).AutoMap<ObjectRelationEntity, ObjectRelationModel>();
    }
}
