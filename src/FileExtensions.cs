/*
 * Turns an uploaded form file into a new file entity, published and owned by the acting user under
 * the given application; nothing is saved here.
 */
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
    public static FileEntity ConvertIFormFileToFileEntity(this IFormFile file, System.Guid applicationId, RequestUser actor) {
        FileEntity fileEntity = new FileEntity();
        fileEntity.Name = file.FileName;
        // Name keeps the name as uploaded, while the metadata name passes through
        // RemoveVietnameseSign, then RemoveSpecialCharacters, and then loses its spaces; the type
        // is whatever FileUtils.GetFileType returns for the uploaded name.
        fileEntity.FileMetadataObject = new FileMetadata()
        {
            FileName = Framework.Common.Utils.RemoveSpecialCharacters(Framework.Common.Utils.RemoveVietnameseSign(file.FileName)).Replace(" ", ""),
            FileType = file.ContentType,
            FileSize = file.Length,
            Type = FileUtils.GetFileType(file.FileName).ToString()
        };
        fileEntity.IsPublish = true;
        fileEntity.ApplicationId = applicationId;
        fileEntity.OwnerId =  actor.UserId;
        fileEntity.NodeTypeObj = NodeTypeEnum.File;
        return fileEntity;
    }
}
