namespace GALREVAN.FileManagementService.StorageProviders.Business;

/// <summary>Per-application settings: the application's own section first, then the defaults.</summary>
public interface IConfigurationResolver
{
    Task<string> GetPermissionValidator(string applicationId);

    Task<string> GetDownloadUrl(string applicationId);

    Task<string[]> GetSupportTypes(string applicationId);

    Task<long> GetMaxFileLength(string applicationId);
}
