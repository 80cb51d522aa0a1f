/*
 * Builds download addresses for stored files. Published files get their stored absolute address,
 * or one built from their storage path and the file settings. Any other file gets a signed token
 * naming the file, the application and optionally a user, which is appended as a query parameter
 * to the application's configured download address. The three GenerateUrl overloads chain from
 * entity only, to entity with application, user and expiry, to a ready token object.
 * GetTokenContent reads such a token back and checks its application, file and user fields before
 * returning them.
 */
using Microsoft.AspNetCore.Http;                           // HttpRequest for request context
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.ApiUtils.Utils;                       // HttpRequestUtils.GetApplicationId
using GALREVAN.FileManagementService.Common;                   // FileUtils
using GALREVAN.FileManagementService.Business.StorageProviders.Configs; // AllowedFileTypesRegistry
using GALREVAN.FileManagementService.Business.Token;
using GALREVAN.FileManagementService.Entities;
using System.Security;
using System.IO.Compression;

namespace GALREVAN.FileManagementService.Business;

public class FileUrlGenerator : IFileUrlGenerator
{
    // cached settings for file storage options
    private readonly FileSettings _fileSettings;

    private readonly Framework.Common.Token.ITokenProvider _tokenProvider;
    private readonly FileManagementService.StorageProviders.Business.IConfigurationResolver _configurationResolver;

    // inject token provider and configuration resolver and file settings
    public FileUrlGenerator(
        Framework.Common.Token.ITokenProvider tokenProvider,
        FileManagementService.StorageProviders.Business.IConfigurationResolver configurationResolver,
        FileSettings fileSettings)
    {
        _tokenProvider = tokenProvider;
        _fileSettings = fileSettings;
        _configurationResolver = configurationResolver;
    }

    public virtual async Task<string> GenerateUrl(HttpRequest request,
        FileEntity fileEntity, bool getOriginUrl)
    {
        // IsPublish is nullable, and both null and false fall through to the token-based address
        // below.
        if (fileEntity.IsPublish.HasValue && fileEntity.IsPublish.Value == true)
        {
            if (!string.IsNullOrEmpty(fileEntity.FileMetadataObject.AbsoluteUri))
            {
                return fileEntity.FileMetadataObject.AbsoluteUri;
            }

            return GenerateUrlByPath(request, fileEntity.FileMetadataObject.FilePath);
        }

        // Passing null for user and expiry gives a token that is bound to no user and expires 15
        // minutes from now.
        return await GenerateUrl(request, fileEntity.ApplicationId, fileEntity, null, null, getOriginUrl);
    }

    public virtual async Task<string> GenerateUrl(HttpRequest request,
        Guid applicationId, FileEntity fileEntity, Guid? userId, DateTime? expiredTime, bool getOriginUrl)
    {
        // As in the overload above, a published file returns its stored absolute address, or one
        // built from the storage path when only a path was stored.
        if (fileEntity.IsPublish.HasValue && fileEntity.IsPublish.Value == true)
        {
            return !string.IsNullOrEmpty(fileEntity.FileMetadataObject.AbsoluteUri) ? fileEntity.FileMetadataObject.AbsoluteUri : GenerateUrlByPath(request, fileEntity.FileMetadataObject.FilePath);
        }

        // Both ObjectId and FileId carry the entity id. With no expiry given, a call made at 10:00
        // gives ValidTo 10:15 in local time.
        var tokenObject = new Framework.Common.Token.TokenObject<FileTokenContent>
        {
            ObjectId = fileEntity.Id,
            ValidTo = expiredTime.HasValue ? expiredTime.Value : DateTime.Now.AddMinutes(15),
            TokenContent = new FileTokenContent
            {
                FileId = fileEntity.Id,
                ApplicationId = applicationId,
                UserId = userId
            }
        };
        return await GenerateUrl(request, applicationId, tokenObject, getOriginUrl);
    }

    /// <summary>
    /// Build download URL: {downloadUrl}?token={token}
    /// </summary>
    public virtual async Task<string> GenerateUrl(HttpRequest request,
        Guid applicationId, Framework.Common.Token.TokenObject<FileTokenContent> tokenObject, bool getOriginUrl)
    {
        // The token is created before the address lookup, so each call issues a fresh token even
        // when the same file is requested again.
        var token = _tokenProvider.CreateToken<FileTokenContent>(tokenObject);
        var downloadUrl = await _configurationResolver.GetDownloadUrl(applicationId.ToString());
        if (getOriginUrl && string.IsNullOrEmpty(downloadUrl))
        {
            return $"{request.Scheme}://{request.Host.ToString()}/v1/download?token={token}";
        }
        return downloadUrl + "?token=" + token;
    }

    /// <summary> Build download URL by id </summary>
    public virtual string GenerateUrlById(HttpRequest request, Guid fileId)
    {
        // Unlike the token forms, this address embeds the raw file id and carries no expiry or
        // user binding.
        return $"{request.Scheme}://{request.Host.ToString()}/v1/download/" + fileId.ToString();
    }

    /// <summary> Build file URL by storage path </summary>
    public virtual string GenerateUrlByPath(HttpRequest request, string filePath)
    {
        return FileService.StorageProviders.Business.FileStorageUtils.GetAbsoluteFileUrl(_fileSettings, filePath);
    }

    /// <summary>
    /// Throws TokenException with a reason code instead of returning null when a check fails, so
    /// callers must catch it to distinguish invalid tokens.
    /// </summary>
    public virtual FileTokenContent GetTokenContent(string token, Guid? currentUserId)
    {
        var tokenContent = _tokenProvider.GetTokenContent<FileTokenContent>(token);
        // A missing or empty application id is treated as a malformed token, and this check comes
        // before the file id check.
        if (!tokenContent.ApplicationId.HasValue || tokenContent.ApplicationId == Guid.Empty)
        {
            throw new Framework.Common.Token.TokenException("InvalidToken");
        }
        if (tokenContent.FileId == Guid.Empty)
        {
            throw new Framework.Common.Token.TokenException("FileNotFound");
        }
        // The user check applies only when the token names a user. Such a token then needs the
        // same current user id, and a null current user fails. A token without a user works for
        // any caller, including anonymous ones.
        if (tokenContent.UserId != null && tokenContent.UserId != Guid.Empty)
        {
            if (currentUserId == null || tokenContent.UserId != currentUserId)
                throw new Framework.Common.Token.TokenException("InvalidUser");
        }
        return tokenContent;
    }
}
