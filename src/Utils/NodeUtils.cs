using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business.Utils
{
    public static class NodeUtils
    {
        /// <summary>
        /// Same application and actor always give the same id, so a user's root folder can be found
        /// again without a lookup.
        /// </summary>
        public static Guid GenerateUsersRootNodeId(Guid applicationId, Guid actorId)
        {
            return GuidUtils.GenerateGuidFromString($"USERS-{applicationId}-{actorId}");
        }
    }
}
