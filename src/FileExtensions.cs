using Microsoft.AspNetCore.Http;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using System;

namespace GALREVAN.FileManagementService.Business;

public static class FileExtensions
{
    /// <summary>
    /// Builds an unsaved file record from an upload; the stored metadata name has Vietnamese
    /// diacritics, special characters and spaces removed, while Name keeps the uploaded name
    /// unchanged.
    /// </summary>
    public static FileEntity ConvertIFormFileToFileEntity(this IFormFile file, System.Guid applicationId, RequestUser actor) {
        FileEntity input = new FileEntity();
        input.Name = file.FileName;
        input.FileMetadataObject = new FileMetadata()
        {
            FileName = Framework.Common.Utils.RemoveSpecialCharacters(Framework.Common.Utils.RemoveVietnameseSign(file.FileName)).Replace(" ", ""),
            FileType = file.ContentType,
            FileSize = file.Length,
            Type = FileUtils.GetFileType(file.FileName).ToString()
        };
        // New uploads start published and owned by the requesting user.
        input.IsPublish = new bool?(true);
        input.ApplicationId = applicationId;
        input.OwnerId =  actor.UserId;
        input.NodeTypeObj = NodeTypeEnum.File;
        return input;
    }
}
