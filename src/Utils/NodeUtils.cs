/*
 * Builds a users root node id from a string made of the application and actor ids, and creates a
 * folder NodeEntity from given values.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business.Utils
{
    public static class NodeUtils
    {
        public static Guid GenerateUsersRootNodeId(Guid applicationId, Guid actorId)
        {
            // The input string is "USERS-", then the application id, a hyphen and the actor id, so
            // equal id pairs always give the same string to GenerateGuidFromString.
            return GuidUtils.GenerateGuidFromString($"USERS-{applicationId}-{actorId}");
        }

        /// <summary>A new folder node with the given id, and the code, name, creator and parent given.</summary>
        public static NodeEntity CreateDefaultNode(Guid applicationId, Guid nodeId, string code = null, string name = null,
            Guid? createdUserId = null, Guid? parentId = null)
        {
            // Optional arguments left out stay null here, so a node created without a parentId has
            // no parent, and any field not set keeps NodeEntity's default.
            return new NodeEntity
            {
                Id = nodeId,
                ApplicationId = applicationId,
                ParentId = parentId,
                Code = code,
                Name = name,
                CreatedByUserId = createdUserId,
                NodeTypeObj = NodeTypeEnum.Folder
            };
        }
    }
}
