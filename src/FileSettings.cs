using GALREVAN.Framework.Common.Configs;

namespace GALREVAN.FileManagementService.Business;

/// <summary>The library's settings, bound from the "FileSettings" section.</summary>
public class FileSettings
{
    /// <summary>Per-application database settings.</summary>
    public List<DBSettings> DBSettings { get; set; }

    public DBSettings DefaultDBSetting { get; set; }

    /// <summary>The address stored files are reached at, before their path.</summary>
    public string StorageBaseUrl { get; set; }

    /// <summary>Defaults of what IConfigurationResolver answers per application.</summary>
    public string PermissionValidator { get; set; }

    public string DownloadUrl { get; set; }

    public string[] SupportTypes { get; set; } = Array.Empty<string>();

    public long MaxFileLength { get; set; }

    /// <summary>The FTP server FtpStorageProvider stores files on.</summary>
    public string FtpHost { get; set; }

    public int FtpPort { get; set; } = 21;

    public string FtpUserName { get; set; }

    public string FtpPassword { get; set; }

    public string FtpFolder { get; set; }

    /// <summary>The storage provider's name per application id, with a "default" entry.</summary>
    public Dictionary<string, string> StorageProviders { get; set; } = new Dictionary<string, string>();
}
