/*
 * Hook contract for saved metadata, taking one updated MetadataEntity or a batch of changed node
 * ids, with a settable Order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public interface IMetadataAfterSavedInterceptor
    {
        int Order { get; set; }
        
        Task Intercept(Guid applicationId, MetadataEntity updatedMetadataEntity, RequestUser actor);

        Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor);
    }
}
