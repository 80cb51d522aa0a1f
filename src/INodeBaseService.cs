using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LinqKit;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Main contract for files, folders and systems ("nodes"); every call is scoped by application
    /// id, and most also take the acting user.
    /// </summary>
    public interface INodeBaseService
    {
        /// <summary>
        /// Object type names compared as exact strings; some use a different naming style than
        /// others, so keep each value exactly as written.
        /// </summary>
        public const string ObjectTypeBaseCategory = "BaseCategory";
        public const string ObjectTypeFond = "Fond";
        public const string ObjectTypeArchiveType = "ArchiveType";
        public const string ObjectTypeRecordCollection = "filenet-record-collection";
        public const string ObjectTypeRecord = "filenet-record";
        public const string ObjectTypeProject = "project-map";
        public const string ObjectTypeTask = "task-map";
        public const string ObjectTypeRespartner = "Respartner";

        /// <summary>
        /// Get all
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<NodeFullResponseModel>> GetAllAsync(Guid applicationId, NodeQueryModel queryModel, RequestUser actor);
        
        /// <summary>
        /// Get list of files, folders or systems by labels (status)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeTypeObj"></param>
        /// <param name="labels"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeFullResponseModel>> ListNodesByLabelsAsync(
            Guid applicationId, NodeTypeEnum? nodeTypeObj,
            IEnumerable<string> labels, RequestUser actor);

        /// <summary>
        /// Get list of files, folders or systems by owners
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeTypeObj"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeFullResponseModel>> ListNodesByOwnersAsync(
            Guid applicationId, NodeQueryModel nodeTypeObj,
            RequestUser actor);

        /// <summary>
        /// Get list of files, folders or systems by share
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeTypeObj"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeFullResponseModel>> LisNodesBySharedAsync(
            Guid applicationId, NodeTypeEnum? nodeTypeObj,
            RequestUser actor);

        /// <summary>
        /// Get node children by node id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="parentId"></param>
        /// <param name="nodeTypeObj"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeFullResponseModel>> ListByParentAsync(
            Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj,
            RequestUser actor);

        /// <summary>
        /// Listing all labels of current user
        /// </summary>
        /// <param name="applicationId">Current application id</param>
        /// <param name="user">Current user</param>
        /// <returns></returns>
        Task<IEnumerable<LabelsObj>> ListLabelsByUserAsync(Guid applicationId, RequestUser user, bool includeFile);

        /// <summary>
        /// Find a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId, RequestUser actor);

        /// <summary>
        /// Find file include (ancestor, descendants and file detail)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="getAncestor"></param>
        /// <param name="getDescendants"></param>
        /// <param name="getFileDetail"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId,
            bool getAncestor, bool getDescendants, bool getFileDetail, RequestUser actor);

        #region Save node (add and update)

        /// <summary>
        /// Partial update: only the info carried in the patch model is applied to the existing node
        /// with this id.
        /// </summary>
        Task<NodeFullResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid nodeId, NodeBasePatchUpdateRequestModel nodeInfo, RequestUser actor);

        /// <summary>
        /// One entry point for both add and update, as the enclosing region says.
        /// </summary>
        Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity node, RequestUser actor);

        #endregion Save node (add and update)

        #region Delete

        /// <summary>
        /// Returns the model of the deleted node rather than nothing.
        /// </summary>
        Task<NodeFullResponseModel> DeleteAsync(Guid applicationId, Guid nodeId,
            RequestUser actor);

        /// <summary>
        /// Bulk delete; the result list holds a model for each deleted node.
        /// </summary>
        Task<List<NodeFullResponseModel>> DeleteManyAsync(Guid applicationId, Guid[] nodeIds,
            RequestUser actor);

        #endregion Delete
    }
}
