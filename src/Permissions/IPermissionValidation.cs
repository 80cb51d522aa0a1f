/*
 * Declares the permission checks that decide what a request user may do with an access-controlled
 * file-management entity, including filling a response model's permission flags.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using System.Collections.Generic;

namespace GALREVAN.FileManagementService.Business.Permissions
{
    public interface IPermissionValidation
    {
        /// <summary>
        /// Writes the computed permission flags onto the response model; ancestors are passed so
        /// that view access can come from parent nodes.
        /// </summary>
        void SetModelPermission(NodeFullResponseModel entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);

        bool AllowToView(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);

        bool AllowToModify(IACLBaseEntity entity, RequestUser actor);

        bool AllowToDelete(IACLBaseEntity entity, RequestUser actor);

        bool AllowToSharing(IACLBaseEntity entity, RequestUser actor);

        bool AllowToSetPermission(IACLBaseEntity entity, RequestUser actor);

        bool AllowToSetRoleMapping(RequestUser actor);

        bool HasChangeOwnerPermission(RequestUser actor);
    }
}
