using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Configuration;
namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Holds only its settings; it is picked by the resolver through its type name.
    /// </summary>
    public class FtpStorageProvider : IStorageProvider
    {
        /// <summary>
        /// Static, so every instance shares one value, replaced each time an instance is
        /// constructed.
        /// </summary>
        private static FileSettings _appSettings;

        public FtpStorageProvider(FileSettings appSettings)
        {
            _appSettings = appSettings;
        }
    }
}
