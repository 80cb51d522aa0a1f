using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.Configuration;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// Answers from the application's own configuration section (keyed by its id) first, then from
/// FileSettings.
/// </summary>
public class ConfigurationResolver : IConfigurationResolver
{
    private readonly IConfiguration _configuration;
    private readonly FileSettings _fileSettings;

    public ConfigurationResolver(IConfiguration configuration, FileSettings fileSettings)
    {
        _configuration = configuration;
        _fileSettings = fileSettings;
    }

    public Task<string> GetPermissionValidator(string applicationId)
    {
        return Task.FromResult(_configuration.GetAppSetting<string>(applicationId, nameof(FileSettings.PermissionValidator)) ?? _fileSettings.PermissionValidator);
    }

    public Task<string> GetDownloadUrl(string applicationId)
    {
        return Task.FromResult(_configuration.GetAppSetting<string>(applicationId, nameof(FileSettings.DownloadUrl)) ?? _fileSettings.DownloadUrl);
    }

    public Task<string[]> GetSupportTypes(string applicationId)
    {
        var supportTypes = _configuration.GetSection(applicationId).GetSection(nameof(FileSettings.SupportTypes)).Get<string[]>();
        return Task.FromResult(supportTypes ?? _fileSettings.SupportTypes);
    }

    public Task<long> GetMaxFileLength(string applicationId)
    {
        return Task.FromResult(_configuration.GetAppSetting<long?>(applicationId, nameof(FileSettings.MaxFileLength)) ?? _fileSettings.MaxFileLength);
    }
}
