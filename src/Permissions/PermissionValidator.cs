using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.FileManagementService.Business.Permissions
{
    /// <summary>
    /// Basic permission validator
    /// </summary>
    public class PermissionValidator : IPermissionValidator
    {
        /// <summary>
        /// Set all permission of a model base on actor and ancestor of model's node entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        public virtual void SetModelPermission(NodeFullResponseModel entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (entity == null)
            {
                return;
            }

            // Published entities, and those with no publish flag, are always viewable; only an
            // explicitly unpublished entity runs the full view check.
            entity.AllowToView = entity.IsPublish.HasValue && !entity.IsPublish.Value ? AllowToView(entity, actor, nodeAncestors) : true;
            entity.AllowToMove = AllowToMove(entity, actor, nodeAncestors);
            entity.AllowToDelete = AllowToDelete(entity, actor, nodeAncestors);
            entity.AllowToModify = AllowToModify(entity, actor, nodeAncestors);
            entity.AllowToSharing = AllowToSharing(entity, actor, nodeAncestors);
            entity.AllowToSetPermission = AllowToSetPermission(entity, actor, nodeAncestors);
            // Owner change and role mapping do not depend on ancestors: they use only ownership
            // and the actor's rights.
            entity.AllowToChangeOwner = AllowToChangeOwner(entity, actor);
            entity.AllowToSetRoleMapping = AllowToSetRoleMapping(actor);
        }

        /// <summary>
        /// Check if actor is allowed to view this entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        /// <returns></returns>
        public virtual bool AllowToView(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            var actorId = actor.UserId.ToString();
            var actorName = actor.UserName.ToString();
            var actorRoles = actor.ListRoles;
            // Any stronger right implies view, so the view check consults every other check first;
            // overriding one of them changes who may view.
            if (actor.IsSuperUser
                || AllowToModify(entity, actor, nodeAncestors)
                || AllowToDelete(entity, actor, nodeAncestors)
                || AllowToMove(entity, actor, nodeAncestors)
                || AllowToSetPermission(entity, actor, nodeAncestors)) //If actor has modify or delete or move or setpermission then allow view
            {
                return true;
            }

            if (NodeContainsUserRoles(entity, actor, nodeAncestors))
            {
                return true;
            }

            // View alone honours ACL items inherited from ancestors; the other checks read only
            // the entity's own ACL items.
            var combinedACLItems = entity.CombineACLItems(nodeAncestors);

            //If neither entity nor its ancestors have any acl, then don't allow view
            if (!combinedACLItems.Any())
            {
                return false;
            }

            return combinedACLItems.Any(x => ACLFilter(x, actor));
        }

        /// <summary>
        /// Check if actor is allowed to modify this entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        /// <returns></returns>
        public virtual bool AllowToModify(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (actor.IsSuperUser || AllowToSetPermission(entity, actor, nodeAncestors)) //If actor has setpermission then allow modify
            {
                return true;
            }

            //If entity doesn't have any acl, then don't allow modify
            if (!IsValidACL(entity))
            {
                return false;
            }

            // Only Full or ModifyAndInherit entries grant modify, and only when they refer to this
            // actor.
            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.Full || x.AccessType == AccessType.ModifyAndInherit) //If Item has access right then check if this item related to this user
            && ACLFilter(x, actor));
        }

        /// <summary>
        /// Check if actor is allowed to share this entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        /// <returns></returns>
        public virtual bool AllowToSharing(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (actor.IsSuperUser || AllowToSetPermission(entity, actor, nodeAncestors)) //If actor has setpermission then allow share
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if actor is allowed to move this entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        /// <returns></returns>
        public virtual bool AllowToMove(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (actor.IsSuperUser || AllowToSetPermission(entity, actor, nodeAncestors)) //If actor has setpermission then allow move
            {
                return true;
            }

            //If entity doesn't have any acl, then don't allow move
            if (!IsValidACL(entity))
            {
                return false;
            }

            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.Full || x.AccessType == AccessType.MoveAndInherit) //If Item has access right then check if this item related to this user
            && ACLFilter(x, actor));
        }

        /// <summary>
        /// Check if actor is allowed to delete this entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        /// <returns></returns>
        public virtual bool AllowToDelete(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            if (actor.IsSuperUser || AllowToSetPermission(entity, actor, nodeAncestors)) //If actor has setpermission then allow delete
            {
                return true;
            }

            //If entity doesn't have any acl, then don't allow delete
            if (!IsValidACL(entity))
            {
                return false;
            }

            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.Full || x.AccessType == AccessType.DeleteAndInherit) //If Item has access right then check if this item related to this user
            && ACLFilter(x, actor));
        }

        /// <summary>
        /// Check if actor is allowed to set permission this entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        /// <returns></returns>
        public virtual bool AllowToSetPermission(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            // Ownership, owner-change right or a full-control ACL entry grants this regardless of
            // the right check below; the rights needed here, to change owner and for role mapping
            // are compared as hexadecimal strings of those numbers.
            if (actor.IsSuperUser || AllowToChangeOwner(entity, actor) || IsManager(entity, actor)) //If actor is superuser, is manager or entity's owner
            {
                return true;
            }

            if (!actor.ContainsRight(61480.ToString("X")))
            {
                return false;
            }

            //If entity doesn't have any acl, then don't allow set permission
            if (!IsValidACL(entity))
            {
                return false;
            }

            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.Full || x.AccessType == AccessType.FullControlAndInherit) //If Item has access right then check if this item related to this user
            && ACLFilter(x, actor));
        }

        /// <summary>
        /// Check if actor is allowed to change owner of this entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        public virtual bool AllowToChangeOwner(IACLBaseEntity entity, RequestUser actor)
        {
            if (actor.IsSuperUser || HasChangeOwnerPermission(actor) || IsOwner(entity, actor)) //If actor is superuser, has change owner right or is the entity's owner
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if actor has permission to set role mapping of auto search related role
        /// </summary>
        /// <param name="actor"></param>
        /// <returns></returns>
        public virtual bool AllowToSetRoleMapping(RequestUser actor)
        {
            if (actor.IsSuperUser)
            {
                return true;
            }

            if (actor.ContainsRight(61481.ToString("X")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if actor has permission to change owner of entity
        /// </summary>
        /// <param name="actor"></param>
        /// <returns></returns>
        public virtual bool HasChangeOwnerPermission(RequestUser actor)
        {
            if (actor.IsSuperUser)
            {
                return true;
            }

            if (actor.ContainsRight(61477.ToString("X")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check entity's manager
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        protected virtual bool IsManager(IACLBaseEntity entity, RequestUser actor)
        {
            if (IsOwner(entity, actor)) //If actor is entity's owner
            {
                return true;
            }

            //If entity doesn't have any acl, then actor is not a manager
            if (!IsValidACL(entity))
            {
                return false;
            }

            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.Full || x.AccessType == AccessType.FullControlAndInherit) //If Item has access right then check if this item related to this user
            && ACLFilter(x, actor));
        }

        /// <summary>
        /// Check entity's owner
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        protected virtual bool IsOwner(IACLBaseEntity entity, RequestUser actor)
        {
            // Entities that do not carry an owner can never be owned, so only ACL entries or
            // rights can grant manager access to them.
            if (!(entity is IOwnerEntity))
            {
                return false;
            }

            return (((IOwnerEntity)entity).OwnerId) == actor.UserId; //If owner of entity == actorId
        }

        /// <summary>
        /// Check if entity contains valid acl
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected virtual bool IsValidACL(IACLBaseEntity entity)
        {
            return entity.ACLObject?.ACLItems != null && entity.ACLObject.ACLItems.Any();
        }

        /// <summary>
        /// Check if acl item belong to actor
        /// </summary>
        /// <param name="aclItem"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        protected virtual bool ACLFilter(ACLItem aclItem, RequestUser actor)
        {
            // A user entry matches on id or on name and a role entry on role id or role code; any
            // one match is enough.
            var actorId = actor.UserId.ToString();
            var actorName = actor.UserName.ToString();
            var actorRoles = actor.ListRoles;
            return (aclItem.ObjectType == ObjectType.User && aclItem.ObjectId != null && aclItem.ObjectId == actorId) //If acl type Actor
                || (aclItem.ObjectType == ObjectType.User && aclItem.ObjectCode != null && aclItem.ObjectCode == actorName) //If acl type Actor
                || (aclItem.ObjectType == ObjectType.Role && actorRoles != null && aclItem.ObjectId != null && actorRoles.Contains(aclItem.ObjectId)) //If acl type Role
                || (aclItem.ObjectType == ObjectType.Role && actorRoles != null && aclItem.ObjectCode != null && actorRoles.Contains(aclItem.ObjectCode)); //If acl type Role
        }

        /// <summary>
        /// Node container has any related role that this user contains
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actor"></param>
        /// <param name="nodeAncestors"></param>
        /// <returns></returns>
        protected bool NodeContainsUserRoles(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            var userRoles = actor.ListRoles;
            // Assumes the entity also implements INodeRelationBase; if it does not, this cast
            // yields null and the property access below throws.
            var relationEntity = entity as INodeRelationBase;

            if (userRoles == null)
            {
                return false;
            }

            if (relationEntity.RelatedRoleCodeObjects != null && relationEntity.RelatedRoleCodeObjects.Any() && relationEntity.RelatedRoleCodeObjects.Any(x => userRoles.Contains(x)))
            {
                return true;
            }

            // A related role on any ancestor node also counts, so roles granted on a folder reach
            // everything beneath it.
            if (nodeAncestors != null && nodeAncestors.Any(x => x.RelatedRoleCodeObjects != null && x.RelatedRoleCodeObjects.Any(x => userRoles.Contains(x))))
            {
                return true;
            }

            return false;
        }
    }
}
