using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.StorageProviders.Business;

/// <summary>Where file contents are kept.</summary>
public interface IStorageProvider
{
    /// <summary>Stores the content and returns the stored file's URL.</summary>
    Task<string> StoreContentAsync(FileEntity fileInfo, Stream stream, RequestUser actor);
}
