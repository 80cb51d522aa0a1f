/*
 * Uploads an IFormFile's content through the storage provider resolved for an application. It then
 * writes the returned URL and the provider's assembly-qualified type name onto the caller's
 * FileEntity and returns that same instance. The whole upload is first buffered in a MemoryStream,
 * so memory use grows with file size.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.StorageProviders.Business;
using System;
using System.IO;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business.StorageProviders;
using GALREVAN.FileManagementService.Business.Validation;
using GALREVAN.FileManagementService.Business.Security;

namespace GALREVAN.FileManagementService.Business.Files;

public class FileUploadService : IFileUploadService
{
    private readonly IStorageProviderResolver _storageProviderResolver;
    protected readonly ILogger<FileUploadService> _logger;

    public FileUploadService(IStorageProviderResolver storageProviderResolver, ILogger<FileUploadService> logger)
    {
        _storageProviderResolver = storageProviderResolver;
        _logger = logger;
    }

    public virtual async Task<FileEntity> UploadAsync(Guid applicationId, FileEntity fileInfo, IFormFile fileContent,
        RequestUser actor)
    {
        var storageProvider = _storageProviderResolver.GetStorageProvider(applicationId.ToString());

        using var stream = new MemoryStream();
        await fileContent.CopyToAsync(stream);
        // CopyToAsync leaves the position at the end of the buffer, and without this rewind the
        // provider would read zero bytes.
        stream.Position = 0;
        var fileUrl = await storageProvider.StoreContentAsync(fileInfo, stream, actor);

        // A null or empty URL counts as a failed store. It is logged, and a FileLoadException ends
        // the call before the entity is changed.
        if (string.IsNullOrEmpty(fileUrl))
        {
            _logger.LogError("CannotUploadFile", string.Empty);
            throw new FileLoadException("CannotUploadFile");
        }

        fileInfo.FileUrl = fileUrl;
        fileInfo.StorageProvider = storageProvider.GetType().AssemblyQualifiedName;

        return fileInfo;
    }
}
