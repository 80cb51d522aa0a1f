/*
 * Checks an uploaded form file against the limits of the application named by the current request.
 * The checks run in order: file name, extension against the allowed list, size, MIME type against
 * a registry of known types for that extension, and finally the file content. ValidFile throws at
 * the first failed check. IsValid turns any exception into false.
 */
using Microsoft.AspNetCore.Http;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Business.StorageProviders.Configs;
using System.Security;
using System.IO.Compression;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.FileManagementService.Business.Policies;
using GALREVAN.FileManagementService.Business.Security;
using GALREVAN.FileManagementService.Business.Models;
using GALREVAN.FileManagementService.StorageProviders.Business;

namespace GALREVAN.FileManagementService.Business;

public class FileValidator : IFileValidator
{
    private readonly IConfigurationResolver _configurationResolver;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public FileValidator(IConfigurationResolver configurationResolver, IHttpContextAccessor httpContextAccessor)
    {   
        _configurationResolver = configurationResolver;
        _httpContextAccessor = httpContextAccessor;

    }

    /// <summary>
    /// Whether the uploaded file passes validation (does not throw exceptions)
    /// </summary>
    public virtual async Task<bool> IsValid(IFormFile file)
    {
        // Every exception is swallowed, including failures of the configuration lookups, so a
        // false result does not tell why validation failed.
        try
        {
            await ValidFile(file);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public virtual async Task ValidFile(IFormFile file)
    {
        if (file == null)
            throw new ArgumentNullException("FileCannotBeNull");

        // This needs an active HTTP context, and the application id read from its request decides
        // which allowed types and size limit apply.
        HttpRequest request = _httpContextAccessor.HttpContext.Request;
        var applicationId = HttpRequestUtils.GetApplicationId(request).ToString();
        string[] supportTypes = await _configurationResolver.GetSupportTypes(applicationId);
        long maxLen = await _configurationResolver.GetMaxFileLength(applicationId);

        var fileName = FileUtils.GetFileName(file.FileName);

        // Reject files with dangerous double extensions before any parsing
        if (ExtensionPolicy.HasDangerousDoubleExtension(fileName))
            throw new SecurityException("SuspiciousFileName");

        string fileExtension = ExtensionPolicy.GetSafeExtension(fileName);

        // A "*" entry permits every extension. Otherwise the extension must equal an entry
        // exactly, with case-sensitive default string comparison.
        if (!supportTypes.Contains("*") && !supportTypes.Contains(fileExtension))
            throw new ArgumentException("AllowFileTypes{" + string.Join(", ", supportTypes) + "}");

        // A file exactly at the limit passes. The message uses whole megabytes by integer
        // division, so a 5,242,880-byte limit reads 5MB and a 1,500,000-byte limit reads 1MB.
        if (file.Length > maxLen)
            throw new ArgumentException("FileTooLarge{" + (maxLen / 1024 / 1024) + "MB}");

        // MIME type vs. extension validation using the known-safe registry
        var trustedTypes = AllowedFileTypesRegistry.Build()
            .ToDictionary(x => x.Extension, x => x.MimeTypes, StringComparer.OrdinalIgnoreCase);

        // The registry dictionary is rebuilt on each call with case-insensitive extension keys.
        // ToDictionary throws if two entries share an extension differing only in case.
        if (!MimeTypePolicy.IsAllowed(fileExtension, file.ContentType, trustedTypes))
            throw new SecurityException("MimeTypeMismatch");

        // Inspect the actual file content
        await FileContentValidator.ValidateAsync(file, fileExtension);
    }
}
