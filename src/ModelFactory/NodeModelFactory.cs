using GALREVAN.Framework.Business.SortFilters;
using GALREVAN.Identity.Common.Constants;
using GALREVAN.FileManagementService.Common.Constants;
using GALREVAN.FileManagementService.Common.Enums.Node;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Models.Cache;
using GALREVAN.FileManagementService.Models.Node;
using GALREVAN.FileManagementService.Business.Permissions;

namespace GALREVAN.FileManagementService.Business.ModelFactory
{
    public class NodeModelFactory : INodeModelFactory
    {
        private readonly INodeRepository _nodeRepository;
        private readonly IPermissionValidatorResolver _permissionValidatorResolver;
        private readonly IFileRepository _fileRepository;

        /// <summary>
        /// The injected-looking fields are never assigned here, so they remain null for any member
        /// that uses them.
        /// </summary>
        public NodeModelFactory()
        {
        }
    }
}
