/*
 * Uploads a stream to an FTP server under a fresh GUID-based name that keeps the original
 * extension, and returns the ftp URL of the stored file. Host, port, folder and credentials come
 * from settings kept in a static field, so the newest instance's settings apply to all instances.
 * The whole stream is written before the server's response is awaited, and the metadata is updated
 * only after that.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Configuration;
namespace GALREVAN.FileManagementService.Business
{
    public class FtpStorageProvider : IStorageProvider
    {
        /// <summary>
        /// Static, so each new instance replaces the settings that every other instance uses.
        /// </summary>
        private static FileSettings _appSettings;

        public FtpStorageProvider(FileSettings appSettings)
        {
            _appSettings = appSettings;
        }

        /// <summary>
        /// Uploads the content under a new name in the FTP folder the settings name, and returns
        /// the stored file's URL; the file's metadata gets its path in the folder and that URL.
        /// </summary>
        public virtual async Task<string> StoreContentAsync(FileEntity fileInfo, Stream stream, RequestUser actor)
        {
            // For example, "report.pdf" becomes "<guid>.pdf"; without metadata the entity Name
            // supplies the extension, and a name with no extension gives a bare GUID.
            var fileName = Guid.NewGuid() + Path.GetExtension(fileInfo.FileMetadataObject?.FileName ?? fileInfo.Name);
            // Slashes are trimmed, so a folder "/docs/" gives "docs/<guid>.pdf" rather than a
            // doubled separator.
            var filePath = string.IsNullOrEmpty(_appSettings.FtpFolder) ? fileName : $"{_appSettings.FtpFolder.Trim('/')}/{fileName}";
            var fileUrl = $"ftp://{_appSettings.FtpHost}:{_appSettings.FtpPort}/{filePath}";

#pragma warning disable SYSLIB0014 // FtpWebRequest is the framework's FTP client.
            var request = (FtpWebRequest)WebRequest.Create(fileUrl);
#pragma warning restore SYSLIB0014
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = new NetworkCredential(_appSettings.FtpUserName, _appSettings.FtpPassword);
            request.UsePassive = true;
            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await stream.CopyToAsync(requestStream);
            }

            // Awaiting the response makes the server finish the transfer, so a failed upload
            // throws here, before the metadata is changed.
            using (await request.GetResponseAsync())
            {
            }

            if (fileInfo.FileMetadataObject != null)
            {
                fileInfo.FileMetadataObject.FilePath = filePath;
                fileInfo.FileMetadataObject.AbsoluteUri = fileUrl;
            }

            return fileUrl;
        }
    }
}
