/*
 * Resolves an application's connection string by checking sources in a fixed order: a
 * configuration section named after the application id, then the file settings' database list,
 * then their default setting, then the FileMngDBSettings section. It returns null only when none
 * of them applies.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Configuration;
using GALREVAN.Framework.DB;

namespace GALREVAN.FileManagementService.Business;

public class FileMngDbConnectionStringResolver : IDbConnectionStringResolver
{
    private readonly FileSettings _fileSettings;
    private readonly IConfiguration _configuration;
    public FileMngDbConnectionStringResolver(FileSettings fileSettings, IConfiguration configuration)
    {
        _fileSettings = fileSettings;
        _configuration = configuration;
    }

    public string GetConnectionString(Guid applicationId)
    {
        var appConnectionSettings = _configuration.GetSetting<FileMngDBSettings>(applicationId.ToString());
        // The per-application section wins only if its connection string is not blank; otherwise
        // the later sources are tried.
        if (appConnectionSettings != null && !string.IsNullOrWhiteSpace(appConnectionSettings.ConnectionString))
        {
            return appConnectionSettings.ConnectionString;
        }
        
        
        // Once this list is non-empty, the framework resolver's result is returned directly and
        // the later fallbacks are not reached.
        if (_fileSettings.DBSettings is not null && _fileSettings.DBSettings.Any())
        {
#pragma warning disable CS8604
            return Framework.Common.Configs.ConnectionResolver.GetConnectionString(_fileSettings.DBSettings, _fileSettings.DefaultDBSetting, applicationId.ToString());
#pragma warning restore CS8604
        }

        if (!string.IsNullOrWhiteSpace(_fileSettings.DefaultDBSetting?.ConnectionString))
        {
            return _fileSettings.DefaultDBSetting.ConnectionString;
        }

        var defaultContentDBSettings = _configuration.GetSection(nameof(FileMngDBSettings))
                                       .Get<FileMngDBSettings>();

        // This section's ConnectionString is returned without a check, so it can be null or blank.
        if (defaultContentDBSettings != null)
        {
            return defaultContentDBSettings.ConnectionString;
        }
        return null;
    }
}
