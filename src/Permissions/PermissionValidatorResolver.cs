/*
 * Chooses the permission validator for an application. The validator name configured for the
 * application id is matched against the injected validators. The base PermissionValidator is both
 * the default name and the fallback instance.
 */
using GALREVAN.FileManagementService.StorageProviders.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.FileManagementService.Business.Permissions
{
    public class PermissionValidatorResolver : IPermissionValidatorResolver
    {
        private readonly IConfigurationResolver _configurationResolver;
        private readonly IEnumerable<IPermissionValidator> _permissionValidators;

        public PermissionValidatorResolver(IConfigurationResolver configurationResolver, IEnumerable<IPermissionValidator> permissionValidators)
        {
            _configurationResolver = configurationResolver;
            _permissionValidators = permissionValidators;
        }

        public virtual async Task<IPermissionValidator> GetPermissionValidator(string applicationId)
        {
            var permissionValidatorByConfig = await _configurationResolver.GetPermissionValidator(applicationId);

            // A null, empty or whitespace setting falls back to the base validator's class name.
            if (string.IsNullOrWhiteSpace(permissionValidatorByConfig))
            {
                permissionValidatorByConfig = nameof(PermissionValidator);
            }

            return GetPermissionValidatorByName(permissionValidatorByConfig);
        }

        protected virtual IPermissionValidator GetPermissionValidatorByName(string validatorName)
        {
            // Matching is by substring of the runtime type name, so the default name also matches
            // any validator whose name contains PermissionValidator. The first match in the
            // injected order wins.
            var validator = _permissionValidators.FirstOrDefault(x => x.GetType().Name.Contains(validatorName));

            if (validator != null)
            {
                return validator;
            }

            // When nothing matches, or the injected sequence is empty, a new base validator is
            // created outside the injected set.
            return (IPermissionValidator)Activator.CreateInstance(typeof(PermissionValidator));
        }
    }
}
