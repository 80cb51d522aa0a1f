/*
 * Extends the base permission rules so that a user holding a role listed on a node gets rights
 * without a matching ACL entry. View, modify and share accept a role on the entity or on any
 * ancestor. Move, delete and the manager check pass no ancestors, so only the entity's own roles
 * count there. The base methods call each other virtually, so the IsManager override also feeds
 * AllowToSetPermission and, through it, every right the base grants to set-permission holders,
 * including in SetModelPermission.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Interfaces;
using System.Collections.Generic;

namespace GALREVAN.FileManagementService.Business.Permissions
{
    public class RelatedRoleHasViewModifyDeleteSharePermissionValidator : PermissionValidator, IPermissionValidator
    {
        /// <summary>
        /// Checking roles first returns before the superuser and ACL evaluation in the base method,
        /// which runs the same role check only after those.
        /// </summary>
        public override bool AllowToView(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (NodeContainsUserRoles(entity, actor, nodeAncestors))
            {
                return true;
            }

            return base.AllowToView(entity, actor, nodeAncestors);
        }

        public override bool AllowToModify(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (NodeContainsUserRoles(entity, actor, nodeAncestors))
            {
                return true;
            }

            return base.AllowToModify(entity, actor, nodeAncestors);
        }

        public override bool AllowToSharing(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (NodeContainsUserRoles(entity, actor, nodeAncestors))
            {
                return true;
            }

            return base.AllowToSharing(entity, actor, nodeAncestors);
        }

        public override bool AllowToMove(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            // Passing null ancestors limits the role check to the entity's own related roles. A
            // role on a parent node does not grant move here.
            if (NodeContainsUserRoles(entity, actor, null))
            {
                return true;
            }

            return base.AllowToMove(entity, actor, nodeAncestors);
        }

        public override bool AllowToDelete(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (NodeContainsUserRoles(entity, actor, null))
            {
                return true;
            }

            return base.AllowToDelete(entity, actor, nodeAncestors);
        }

        /// <summary>
        /// Same behaviour as the base, but the base calls IsManager, so the override below still
        /// widens this right.
        /// </summary>
        public override bool AllowToSetPermission(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            return base.AllowToSetPermission(entity, actor, nodeAncestors);
        }

        public override bool AllowToChangeOwner(IACLBaseEntity entity, RequestUser actor)
        {
            return base.AllowToChangeOwner(entity, actor);
        }

        protected override bool IsManager(IACLBaseEntity entity, RequestUser actor)
        {
            // Returning true here makes the base AllowToSetPermission succeed for any user holding
            // one of the entity's own related roles.
            if (NodeContainsUserRoles(entity, actor, null))
            {
                return true;
            }

            return base.IsManager(entity, actor);
        }
    }
}
