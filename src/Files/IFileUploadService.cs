/*
 * Uploads form-posted file content with its FileEntity description for an application and acting
 * user, returning a FileEntity.
 */
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.Files
{
    public interface IFileUploadService
    {
        Task<FileEntity> UploadAsync(Guid applicationId, FileEntity fileInfo, IFormFile fileContent, RequestUser actor);
    }
}
