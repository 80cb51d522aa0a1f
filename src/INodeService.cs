using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Provide method interact with Node
    /// </summary>
    public interface INodeService
    {
        /// <summary>
        /// These strings are message keys, not display text, so changing one breaks anything that
        /// matches on the old value.
        /// </summary>
        public const string Message_NodeContainsChildren = "FolderContainsChildren";
        public const string Message_DoesNotAllowToDelete = "NodeDoesNotAllowToDelete";
        public const string Message_DoesNotAllowToModify = "NodeDoesNotAllowToModify";
        public const string Message_DoesNotAllowToMove = "NodeDoesNotAllowToMove";
        public const string Message_DoesNotAllowToMoveToCurrentNode = "NodeDoesNotAllowToMoveToCurrentNode";
        public const string Message_NodeDoesNotAllowToMoveToChildNode = "NodeDoesNotAllowToMoveToChildNode";
        public const string Message_NodeNotFound = "NodeNotFound";

        #region Find, List
        /// <summary>
        /// Every lookup except the one taking only a node id is scoped by application id, so the
        /// same node id under another application is not found here.
        /// </summary>
        Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId);

        /// <summary>
        /// The getAncestors flag loads the ancestor chain as well, which costs an extra query but
        /// is needed wherever permissions come from parent folders.
        /// </summary>
        Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId, bool getAncestors);

        /// <summary>
        /// The actor overloads let the result be shaped to the acting user; the overloads without
        /// an actor have no user to check against.
        /// </summary>
        Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId, RequestUser actor);

        Task<NodeFullResponseModel> FindAsync(Guid applicationId, string type, Guid nodeId, RequestUser actor);

        /// <summary>
        /// This overload takes no application id, so nothing in its signature limits the lookup to
        /// one application.
        /// </summary>
        Task<NodeFullResponseModel> FindAsync(Guid nodeId);

        Task<NodeFullResponseModel> FindAsync(Guid applicationId, string type, Guid nodeId, bool getAncestors, RequestUser actor);

        /// <summary>
        /// Each flag adds loading work; set only what the caller uses.
        /// </summary>
        Task<NodeFullResponseModel> FindAsync(Guid applicationId, string type, Guid nodeId, bool getAncestors, bool getDescendants, bool getFileDetail, RequestUser actor);

        Task<NodeFullResponseModel> FindByCodeAsync(Guid applicationId, string code);

        /// <summary>
        /// The type argument narrows the code lookup, so one code can be reused under different
        /// types.
        /// </summary>
        Task<NodeFullResponseModel> FindByCodeAsync(Guid applicationId, string type, string code);

        /// <summary>
        /// The id is the node being edited and is null on create, so a node that already holds the
        /// code still counts it as available for itself.
        /// </summary>
        Task<bool> IsCodeAvailableAsync(Guid applicationId, string type, string code, Guid? id);

        /// <summary>
        /// This returns one entry per requested id, so callers can see which ids are missing
        /// instead of getting a filtered list.
        /// </summary>
        Task<IEnumerable<NodeIdsExistResponseModel>> IsNodeIdsExistAsync(Guid applicationId, IEnumerable<Guid> nodeIds);

        /// <summary>
        /// A null parentId asks for top-level nodes; a null type applies no type filter.
        /// </summary>
        Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj);

        Task<IEnumerable<NodeEntity>> ListFoldersByUserAsync(Guid applicationId, RequestUser actor, IEnumerable<Guid> nodeIds);

        Task<IEnumerable<NodeEntity>> ListFoldersByUserAsync(Guid applicationId, RequestUser actor);

        Task<IEnumerable<NodeEntity>> ListFoldersByUserAsync(Guid applicationId, string type, RequestUser actor);

        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds);

        /// <summary>
        /// This is the paged, user-filtered listing; GetAllAsync below takes no actor.
        /// </summary>
        Task<Pagination<NodeEntity>> GetNodesByUserAsync(Guid applicationId, RequestUser actor, NodeQueryModel filterObject);

        Task<IEnumerable<NodeEntity>> ListFoldersByRelatedRolesDescendantsAsync(Guid applicationId, IEnumerable<string> roleCodes);

        Task<IEnumerable<NodeEntity>> ListFoldersByLabelsDescendantsAsync(Guid applicationId, IEnumerable<string> labels, RequestUser actor);

        Task<IEnumerable<LabelsObj>> ListLabelsByUserAsync(Guid applicationId, RequestUser user, bool includeFile);

        Task<IEnumerable<LabelsObj>> ListLabelsByUserFoldersAsync(Guid applicationId, string type, RequestUser user);

        Task<IEnumerable<NodeEntity>> ListFoldersByOwnerDescendantsAsync(Guid applicationId, RequestUser actor);

        Task<IEnumerable<NodeEntity>> ListFoldersByManagerDescendantsAsync(Guid applicationId, RequestUser actor);

        Task<IEnumerable<NodeEntity>> ListFoldersBySharedDescendantsAsync(Guid applicationId, RequestUser actor);

        Task<IEnumerable<NodeEntity>> ListEditableFoldersByMeDescendantsAsync(Guid applicationId, RequestUser actor);

        Task<IEnumerable<NodeEntity>> ListEditableFoldersByMeDescendantsAsync(Guid applicationId, string type, RequestUser actor);

        Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId);

        Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, NodeQueryModel queryModel);

        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel queryModel);

        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel);

        /// <summary>
        /// Pass ignoreCache when the caller has just written nodes and must not get stale cached
        /// results.
        /// </summary>
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel, bool ignoreCache);

        /// <summary>
        /// The nodeId is nullable; a null id is a caller case this contract accepts.
        /// </summary>
        Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? nodeId);

        Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, Guid nodeId);

        Task<int> GetCountAsync(Guid applicationId, NodeQueryModel query);
        #endregion

        #region Insert, Update, Delete
        /// <summary>
        /// Create/Update Node with a small classes (last fast, because no many actions are processed)
        /// </summary>
        /// <param name="nodeInfo">NodeEntity</param>
        [Obsolete("This method will be remove soon. Use SaveAsync with createNewWorkContentVersion parameter.")]
        Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeInfo, RequestUser actor);

        /// <summary>
        /// Create/Update Node with a small classes (last fast, because no many actions are processed)
        /// </summary>
        /// <param name="nodeEntity">NodeEntity</param>
        /// <param name="getAncestors">indicates whether this operation also returns the node ancestor or not</param>
        /// <param name="actor">Current Logon user</param>
        /// <returns>FullNodeInfoModel</returns>
        [Obsolete("This method will be remove soon. Use SaveAsync with createNewWorkContentVersion parameter.")]
        Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, RequestUser actor);
                        
        /// <summary>
        /// Create/Update Node with a small classes (last fast, because no many actions are processed)
        /// </summary>
        /// <param name="nodeEntity">NodeEntity</param>
        /// <param name="getAncestors">indicates whether this operation also returns the node ancestor or not</param>
        /// <param name="createNewWorkContentVersion">Indicate the content of node has a new version</param>
        /// <param name="actor">Current Logon user</param>
        /// <returns>FullNodeInfoModel</returns>
        Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, bool createNewWorkContentVersion, RequestUser actor);

        /// <summary>
        /// Create/Update list of Nodes should use on file and folder from explorer only
        /// </summary>
        /// <param name="nodes">NodeInfoEntityList</param>
        [Obsolete("This method will be remove soon. Use SaveAsync with createNewWorkContentVersion parameter.")]
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, RequestUser actor);

        /// <summary>
        /// Looks the node up by code first and creates it only when absent, so repeat calls with
        /// the same code return the same node.
        /// </summary>
        Task<NodeFullResponseModel> CreateNodeByCodeIfNotExist(Guid applicationId, NodeCreateIfNotExistRequestModel model, RequestUser actor);

        /// <summary>
        /// Create/Update list of Nodes should use after EDIT, ANNOTATION, SEAL, APPROVE, etc., ... document
        /// </summary>
        /// <param name="nodes">Node List</param>
        /// <param name="createNewWorkContentVersion">Create a new Node's content version or Update a current Node's content version</param>
        /// <param name="actor">Operation user</param>
        /// <returns>NodeFullResponseModel</returns>
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor);

        /// <summary>
        /// Create/Update list of Nodes
        /// </summary>
        /// <param name="nodes">Node List</param>
        /// <param name="createNewWorkContentVersion">Create a new Node's content version or Update a current Node's content version</param>
        /// <param name="loopUpdateCompletePath">set True to update CompletePath</param>
        /// <param name="actor">Operation user</param>
        /// <returns>NodeFullResponseModel</returns>
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, bool loopUpdateCompletePath, RequestUser actor);

        /// <summary>
        /// Create/Update list of Nodes
        /// </summary>
        /// <param name="nodes">Node List</param>
        /// <param name="createNewWorkContentVersion">Create a new Node's content version or Update a current Node's content version</param>
        /// <param name="loopUpdateCompletePath">set True to update CompletePath</param>
        /// <param name="actor">Operation user</param>
        /// <param name="returnResult">Trả về kết quả hay không</param>
        /// <returns>NodeFullResponseModel</returns>
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, bool loopUpdateCompletePath, RequestUser actor, bool returnResult);

        /// <summary>
        /// Create/Update list of Nodes
        /// </summary>
        /// <param name="nodes">Node List</param>
        /// <param name="createNewWorkContentVersion">Create a new Node's content version or Update a current Node's content version</param>
        /// <param name="loopUpdateCompletePath">set True to update CompletePath</param>
        /// <param name="actor">Operation user</param>
        /// <param name="returnResult">Trả về kết quả hay không</param>
        /// <param name="getAncestors">Nạp Ancestors hay không?</param>
        /// <returns>NodeFullResponseModel</returns>
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, bool loopUpdateCompletePath, RequestUser actor, bool returnResult, bool getAncestors);

        /// <summary>
        /// Cập nhật từ khóa
        /// </summary>
        /// <param name="nodeId">Mã node</param>
        /// <param name="keywords">Từ khóa</param>
        /// <param name="actor">operation user</param>
        /// <returns>Node entity</returns>
        Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string keywords, RequestUser actor);

        /// <summary>
        /// Cập nhật nội dung văn bản trích yếu của node
        /// </summary>
        Task<NodeEntity> SaveContentAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor);
                
        /// <summary>
        /// Cập nhật trạng thái tài liệu hiển thị tìm kiếm
        /// </summary>
        Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, RequestUser actor);

        /// <summary>
        /// Update thông tin
        /// </summary>
        [Obsolete("This method will be remove soon. Use SaveAsync with createNewWorkContentVersion parameter.")]
        Task<NodeFullResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid nodeId, NodeEntity nodeInfo, RequestUser actor);

        /// <summary>
        /// Thực hiện update thông tin
        /// </summary>
        Task<NodeFullResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid nodeId, NodeEntity nodeInfo, bool createNewWorkContentVersion, RequestUser actor);

        /// <summary>
        /// Update thông tin safe
        /// </summary>
        [Obsolete("This method will be remove soon. Use SaveAsync with createNewWorkContentVersion parameter.")]
        Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, RequestUser actor);

        /// <summary>
        /// Update thông tin safe
        /// </summary>
        Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor);

        /// <summary>
        /// Update to prepare for deleting node 
        /// </summary>
        /// <param name="nodeId">id node</param>
        /// <param name="actor">Operation user</param>
        /// <returns>the deleted node</returns>
        Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId, RequestUser actor);

        /// <summary>
        /// Xóa node
        /// </summary>
        Task<NodeEntity> DeleteAsync(Guid applicationId, string type, Guid nodeId, RequestUser actor);

        /// <summary>
        /// Gán mã node liên quan
        /// </summary>
        Task<NodeEntity> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid nodeId, Guid actorId);

        /// <summary>
        /// The return is null when no typed node is made or needed; callers must handle a null id.
        /// </summary>
        Task<Guid?> CreateTypedNodeIfNeeded(Guid applicationId, string type);

        /// <summary>
        /// Unlike the typed variant this always yields an id, creating the user's node on first
        /// use.
        /// </summary>
        Task<Guid> CreateUserNodeIfNeeded(Guid applicationId, RequestUser actor);

        #endregion
    }
}
