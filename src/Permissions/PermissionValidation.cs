/*
 * Decides a request user's rights on an access-controlled entity from superuser status, right
 * codes, ownership, role links and access-list entries. The checks build on each other: changing
 * owner implies setting permission, and setting permission implies modify, move, delete, sharing
 * and view. SetModelPermission runs every check and stores the results on a response model. Each
 * check recomputes the checks beneath it rather than caching them, so the same entity and actor
 * are evaluated several times per call.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Common.ACL;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.FileManagementService.Business.Permissions
{
    public class PermissionValidation : IPermissionValidation
    {
        public virtual void SetModelPermission(NodeFullResponseModel entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            // A null model gets no flags and no error.
            if (entity == null)
            {
                return;
            }

            // IsPublish is highest priority flag
            entity.AllowToView = entity.IsPublish || this.AllowToView(entity, actor, nodeAncestors);
            // AllowToMove and AllowToChangeOwner are public but not on the interface, so they are
            // reachable here only through the concrete class.
            entity.AllowToMove = this.AllowToMove(entity, actor);
            entity.AllowToDelete = this.AllowToDelete(entity, actor);
            entity.AllowToModify = this.AllowToModify(entity, actor);
            entity.AllowToSharing = this.AllowToSharing(entity, actor);
            entity.AllowToSetPermission = this.AllowToSetPermission(entity, actor);
            entity.AllowToChangeOwner = this.AllowToChangeOwner(entity, actor);
            entity.AllowToSetRoleMapping = this.AllowToSetRoleMapping(actor);
        }

        public virtual bool AllowToView(IACLBaseEntity entity, RequestUser actor, IEnumerable<NodeEntity> nodeAncestors)
        {
            var userId = actor.UserId.ToString();
            var userName = actor.UserName.ToString();
            var userRoles = actor.ListRoles;

            // Any stronger right grants view, so an actor who can move or delete an item can
            // always see it.
            if (actor.IsSuperUser || this.AllowToModify(entity, actor) || this.AllowToDelete(entity, actor) || this.AllowToMove(entity, actor) || this.AllowToSetPermission(entity, actor))
            {
                return true;
            }

            var relationEntity = entity as INodeRelationBase;
            // A direct role link on the item grants view if any of the item's role codes is among
            // the actor's roles.
            if (relationEntity.RelatedRoleCodeObjects != null && relationEntity.RelatedRoleCodeObjects.Any() && userRoles != null && relationEntity.RelatedRoleCodeObjects.Any(x => userRoles.Contains(x)))
            {
                return true;
            }

            // Ancestors grant view through a shared role code or through the actor owning any
            // ancestor; owner ids are compared as strings here, unlike IsOwner.
            if (nodeAncestors != null && nodeAncestors.Any() && (userRoles != null && nodeAncestors
                .Where(x => x.RelatedRoleCodeObjects != null)
                .SelectMany(x => x.RelatedRoleCodeObjects).Any(x => userRoles.Contains(x))
                || nodeAncestors.Any(x => x.OwnerId.HasValue && x.OwnerId.Value.ToString() == userId)))
            {
                return true;
            }

            var list = entity.CombineACLItems(nodeAncestors);
            // An item with no access-list entries of its own is judged by those of its ancestors.
            if (!list.Any())
            {
                return false;
            }

            // Unlike the other checks, any matching entry grants view whatever its access type.
            return list.Any(x => this.ACLFilter(x, actor));
        }

        public virtual bool AllowToModify(IACLBaseEntity entity, RequestUser actor)
        {
            // Set-permission rights imply modify, and then no access entry is needed.
            if (actor.IsSuperUser || this.AllowToSetPermission(entity, actor))
            {
                return true;
            }

            if (!this.IsValidACL(entity))
            {
                return false;
            }

            // Only MANAGE or EDIT entries count; for example, an entry of the actor's role with
            // access type DELETE does not grant modify.
            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.MANAGE || x.AccessType == AccessType.EDIT) && this.ACLFilter(x, actor));
        }

        public virtual bool AllowToSharing(IACLBaseEntity entity, RequestUser actor)
        {
            // Sharing has no access type of its own and equals set-permission.
            if (actor.IsSuperUser || this.AllowToSetPermission(entity, actor))
            {
                return true;
            }
            return false;
        }

        public virtual bool AllowToMove(IACLBaseEntity entity, RequestUser actor)
        {
            if (actor.IsSuperUser || this.AllowToSetPermission(entity, actor))
            {
                return true;
            }

            if (!this.IsValidACL(entity))
            {
                return false;
            }

            // A matching entry must be MANAGE or MOVE.
            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.MANAGE || x.AccessType == AccessType.MOVE) && this.ACLFilter(x, actor));
        }

        public virtual bool AllowToDelete(IACLBaseEntity entity, RequestUser actor)
        {
            if (actor.IsSuperUser || this.AllowToSetPermission(entity, actor))
            {
                return true;
            }

            if (!this.IsValidACL(entity))
            {
                return false;
            }

            // A matching entry must be MANAGE or DELETE.
            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.MANAGE || x.AccessType == AccessType.DELETE) && this.ACLFilter(x, actor));
        }

        public virtual bool AllowToSetPermission(IACLBaseEntity entity, RequestUser actor)
        {
            // Ownership or right F025 grants this through AllowToChangeOwner. Example: an actor
            // holding F028 who matches a USER entry with MANAGE is a manager, so set-permission is
            // true and modify, move, delete, sharing and view follow. Without F028, the same entry
            // still grants modify, move, delete and view, but not sharing or set-permission.
            if (actor.IsSuperUser || this.AllowToChangeOwner(entity, actor) || this.IsManager(entity, actor))
            {
                return true;
            }

            // Right F028 is required before any access entry can grant set-permission.
            if (!this.ActorContainsRight(actor, "F028"))
            {
                return false;
            }

            if (!this.IsValidACL(entity))
            {
                return false;
            }

            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.MANAGE || x.AccessType == AccessType.SHARE) && this.ACLFilter(x, actor));
        }

        public virtual bool AllowToChangeOwner(IACLBaseEntity entity, RequestUser actor)
        {
            // The owner may change the owner, and so may any actor holding right F025.
            if (actor.IsSuperUser || this.HasChangeOwnerPermission(actor) || this.IsOwner(entity, actor))
            {
                return true;
            }

            return false;
        }


        public virtual bool AllowToSetRoleMapping(RequestUser actor)
        {
            if (actor.IsSuperUser)
            {
                return true;
            }

            // Right F029 is the only way for a non-superuser to manage role mappings; the entity
            // plays no part.
            if (this.ActorContainsRight(actor, "F029"))
            {
                return true;
            }

            return false;
        }

        public virtual bool HasChangeOwnerPermission(RequestUser actor)
        {
            if (actor.IsSuperUser)
            {
                return true;
            }

            if (this.ActorContainsRight(actor, "F025"))
            {
                return true;
            }

            return false;
        }

        #region protected methods
        /// <summary>
        /// Ownership alone makes the actor a manager, even without F028.
        /// </summary>
        protected virtual bool IsManager(IACLBaseEntity entity, RequestUser actor)
        {
            if (this.IsOwner(entity, actor))
            {
                return true;
            }

            if (!this.ActorContainsRight(actor, "F028") || !this.IsValidACL(entity))
            {
                return false;
            }

            // Same entry test as set-permission, F028 requirement included, so a matching MANAGE
            // or SHARE entry alone does not make the actor a manager.
            return entity.ACLObject.ACLItems.Any(x => (x.AccessType == AccessType.MANAGE || x.AccessType == AccessType.SHARE) && this.ACLFilter(x, actor));
        }

        protected virtual bool IsOwner(IACLBaseEntity entity, RequestUser actor)
        {
            // Entities that do not implement IOwnerEntity never have an owner.
            if (!(entity is IOwnerEntity entityObj))
            {
                return false;
            }

            var ownerId = entityObj.OwnerId;
            var userId = actor.UserId;

            // An unset owner id matches no one.
            if (!ownerId.HasValue)
            {
                return false;
            }

            return ownerId.Value == userId;
        }

        protected virtual bool IsValidACL(IACLBaseEntity entity)
        {
            // A missing access object, a null item list and an empty list all count as invalid, so
            // entry-based checks return false.
            return entity.ACLObject?.ACLItems != null && entity.ACLObject.ACLItems.Any();
        }

        protected virtual bool ActorContainsRight(RequestUser actor, string rightCode)
        {
            // Right codes must match exactly, and a null rights list holds none.
            return actor.ListRights != null && actor.ListRights.Contains(rightCode);
        }

        /// <summary>
        /// Decides whether one access entry applies to the actor. A USER entry matches by user id,
        /// compared as strings, or by user name. A ROLES entry matches if the actor's role list
        /// contains the entry's ObjectId or ObjectCode. Entries of any other object type never
        /// match.
        /// </summary>
        protected virtual bool ACLFilter(ACLItem aclItem, RequestUser actor)
        {
            var userId = actor.UserId.ToString();
            var userName = actor.UserName.ToString();
            var userRoles = actor.ListRoles;

            if (aclItem.ObjectType == ObjectType.USER)
            {
                if (aclItem.ObjectId != null && aclItem.ObjectId == userId)
                {
                    return true;
                }

                if (aclItem.ObjectCode != null && aclItem.ObjectCode == userName)
                {
                    return true;
                }
            }

            if (aclItem.ObjectType == ObjectType.ROLES)
            {
                if (userRoles != null && aclItem.ObjectId != null && userRoles.Contains(aclItem.ObjectId))
                {
                    return true;
                }

                if (aclItem.ObjectType == ObjectType.ROLES && userRoles != null && aclItem.ObjectCode != null && userRoles.Contains(aclItem.ObjectCode))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
