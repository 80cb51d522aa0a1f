/*
 * Hook contract for metadata deletion, taking either the deleted MetadataEntity or the ids of
 * changed nodes, with a read-only Order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.DB;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public interface IMetadataAfterDeletedInterceptor
    {
        int Order { get; }
        
        Task Intercept(Guid applicationId, MetadataEntity deletedMetadata, RequestUser actor);

        Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor);
    }
}
