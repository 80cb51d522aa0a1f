/*
 * Picks one of the injected storage providers for an application. A per-application configuration
 * value is tried first, then the settings map keyed by application id, then that map's "default"
 * entry.
 */
using GALREVAN.Framework.ApiUtils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Configuration;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.StorageProviders.Business;
using System.Collections.Generic;
using System.Linq;
using System;

namespace GALREVAN.FileManagementService.Business.StorageProviders
{
    public class StorageProviderResolver : IStorageProviderResolver
    {
        #region properties

        private readonly IConfiguration _configuration;
        private readonly FileSettings _fileSettings;

        private readonly IEnumerable<IStorageProvider> _storageServices;
        #endregion

        public StorageProviderResolver(IConfiguration configuration,
            IEnumerable<IStorageProvider> storageServices,
            FileSettings fileSettings)
        {
            _configuration = configuration;
            _storageServices = storageServices;
            _fileSettings = fileSettings;
        }

        public IStorageProvider GetStorageProvider(string applicationId)
        {
            
            // A provider set in the configuration for this application takes precedence over the
            // settings map.
            var storageProviderName = _configuration.GetAppSetting<string>(applicationId, "StorageProvider");

            if (storageProviderName != null)
                return GetStorageProviderByName(storageProviderName);

            var providers = _fileSettings.StorageProviders;
            // Any application id that is missing from the map uses the "default" entry.
            if (!providers.TryGetValue(applicationId, out string destinationProvider))
                destinationProvider = providers["default"];

            return GetStorageProviderByName(destinationProvider);
        }

        public IStorageProvider GetStorageProviderByName(string providerName)
        {
            // This is a substring match on the type name, so "FtpStorageProvider" also matches a
            // name such as "MainFtpStorageProvider". When several types match, the first in
            // enumeration order wins.
            var res = _storageServices.FirstOrDefault(x => providerName.Contains(x.GetType().Name));

            if (res != null)
            {
                return res;
            }

            // An unmatched name throws a plain Exception that includes the requested name.
            throw new Exception("Cannot find storage service " + providerName + ".");
        }

    }
}
