/*
 * Supplies the permission validator for an application identified by a string id.
 */
namespace GALREVAN.FileManagementService.Business.Permissions
{
    public interface IPermissionValidatorResolver
    {
        Task<IPermissionValidator> GetPermissionValidator(string applicationId);
    }
}
