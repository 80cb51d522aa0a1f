/*
 * Hook contract for metadata about to be saved, which receives only a single MetadataEntity and
 * has a settable Order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.DB;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public interface IMetadataBeforeSavedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, MetadataEntity updatedMetadataEntity, RequestUser actor);
    }
}
