/*
 * Decides what an acting user may do with an access-controlled entity: view, modify, delete,
 * share, set permissions or change owner. Most checks also take the node's ancestor list.
 * SetModelPermission applies permissions onto a response model using the same inputs.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business.Permissions
{
    public interface IPermissionValidator
    {
        void SetModelPermission(NodeFullResponseModel entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);
        
        bool AllowToView(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);

        bool AllowToModify(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);

        bool AllowToDelete(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);

        bool AllowToSharing(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);

        bool AllowToSetPermission(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors);

        /// <summary>
        /// Owner change is judged from the entity and actor alone, with no ancestors.
        /// </summary>
        bool AllowToChangeOwner(IACLBaseEntity entity, RequestUser actor);

        /// <summary>
        /// Role-mapping and change-owner rights are judged from the actor only, with no entity.
        /// </summary>
        bool AllowToSetRoleMapping(RequestUser actor);

        bool HasChangeOwnerPermission(RequestUser actor);
    }
}
