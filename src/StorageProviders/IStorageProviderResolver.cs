/*
 * Chooses the storage provider for an application, or finds one by its name.
 */
using GALREVAN.FileManagementService.StorageProviders.Business;

namespace GALREVAN.FileManagementService.Business.StorageProviders
{
    public interface IStorageProviderResolver
    {
        IStorageProvider GetStorageProvider(string applicationId);

        IStorageProvider GetStorageProviderByName(string providerName);
    }
}
