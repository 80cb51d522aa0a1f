/*
 * Implements INodeModelFactory with three read-only fields, for node and file repositories and a
 * permission validator resolver, plus a parameterless constructor and no methods.
 */
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Business.Permissions;

namespace GALREVAN.FileManagementService.Business.ModelFactory
{
    public class NodeModelFactory : INodeModelFactory
    {
        private readonly INodeRepository _nodeRepository;
        private readonly IPermissionValidatorResolver _permissionValidatorResolver;
        private readonly IFileRepository _fileRepository;

        public NodeModelFactory()
        {
        }
    }
}
