using GALREVAN.FileManagementService.Business;

namespace GALREVAN.FileService.StorageProviders.Business;

public static class FileStorageUtils
{
    /// <summary>An absolute path is kept; a relative one is put under the storage's base URL.</summary>
    public static string GetAbsoluteFileUrl(FileSettings fileSettings, string filePath)
    {
        if (Uri.TryCreate(filePath, UriKind.Absolute, out _) || string.IsNullOrEmpty(fileSettings.StorageBaseUrl))
        {
            return filePath;
        }

        return fileSettings.StorageBaseUrl.TrimEnd('/') + "/" + filePath.TrimStart('/');
    }
}
