using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.SeedWork;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business.StorageProviders;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using LinqKit;

namespace GALREVAN.FileManagementService.Business
{
    #region interface
    /// <summary>
    /// Contract for node storage on top of the generic IRepository members. Every member except
    /// FindAsync(Guid nodeId) takes applicationId as its first parameter. Keep that order when
    /// adding members so overloads stay consistent. Several lookups come in pairs with a trailing
    /// ignoreCache flag, and three InvalidCache overloads clear cached data by application, node or
    /// type. Any member that writes nodes must leave those caches consistent with the store.
    /// </summary>
    public interface INodeRepository : IRepository<NodeEntity>
    {
        /// <summary>
        /// Batch form of the existence check. It accepts any number of ids in one call and returns
        /// one response collection rather than a bool. Callers should read the result per id and
        /// not treat an empty sequence as "all exist".
        /// </summary>
        Task<IEnumerable<NodeIdsExistResponseModel>> IsNodeIdsExistAsync(Guid applicationId, IEnumerable<Guid> nodeIds);

        /// <summary>
        /// Find info by id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<NodeEntity> FindAsync(Guid applicationId, Guid nodeId);

        /// <summary>
        /// Find info by id (no applicationId) 
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<NodeEntity> FindAsync(Guid nodeId);

        /// <summary>
        /// Find with ignoring cache
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="ignoreCache"></param>
        /// <returns></returns>
        Task<NodeEntity> FindAsync(Guid applicationId, Guid nodeId, bool ignoreCache);

        /// <summary>
        /// Find info by id (check type)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<NodeEntity> FindAsync(Guid applicationId, string type, Guid nodeId);

        /// <summary>
        /// Find info by code
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        Task<NodeEntity> FindByCodeAsync(Guid applicationId, string code);

        /// <summary>
        /// Find info by code (check type)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        Task<NodeEntity> FindByCodeAsync(Guid applicationId, string type, string code);

        /// <summary>
        /// Preferred over the obsolete overload below because the NodeQueryModel lets the caller
        /// shape the result. Both parentId and nodeTypeObj are nullable, so the implementation must
        /// define what a null in either one selects. Callers should not assume null means "no
        /// filter" without checking it.
        /// </summary>
        Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj, NodeQueryModel queryModel);

        /// <summary>
        /// The false flag makes calls to this overload compile with a warning, not an error.
        /// Existing callers keep building, but new code should pass a NodeQueryModel to the
        /// overload above. The attribute message gives 100 as this overload's default result count,
        /// so callers needing more rows must switch.
        /// </summary>
        [Obsolete("This function does not optimize performance, the default number of result is 100. Use ListByParentAsync with the NodeQueryModel parameter.", false)]
        Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj);

        /// <summary>
        /// Find folders by related object
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="relatedObjectId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId, NodeQueryModel queryModel);

        /// <summary>
        /// Find folders by related object
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="relatedObjectId"></param>
        /// <returns></returns>
        [Obsolete("This function does not optimize performance. Use ListFoldersByRelatedObjectId with the NodeQueryModel parameter.", false)]
        Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId);

        /// <summary>
        /// Find info by ids
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeIds"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds);

        /// <summary>
        /// Find info by ids, ignoring cache if passed flag true
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeIds"></param>
        /// <param name="ignoreCache"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool ignoreCache);

        /// <summary>
        /// Find info by related role codes
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="roleCodes"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> ListNodesByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes, NodeQueryModel query);

        /// <summary>
        /// Find info by related role codes
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="roleCodes"></param>
        /// <returns></returns>
        [Obsolete("This function does not optimize performance. Use ListNodesByRelatedRolesAsync with NodeQueryModel parameter.", false)]
        Task<IEnumerable<NodeEntity>> ListNodesByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes);

        /// <summary>
        /// Query-model overload of the owner lookup. The overload below it is kept only for
        /// existing callers.
        /// </summary>
        Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(Guid applicationId, Guid ownerId, NodeQueryModel query);
        /// <summary>
        /// As with the other obsolete overloads here, the false flag only warns at compile time.
        /// This overload takes no NodeQueryModel, so its result set cannot be shaped by the caller.
        /// </summary>
        [Obsolete("This function does not optimize performance. Use ListFoldersByOwnerAsync with NodeQueryModel parameter.", false)]
        Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(Guid applicationId, Guid ownerId);

        /// <summary>
        /// List node ids by query
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, NodeQueryModel query);

        /// <summary>
        /// List all 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel);

        /// <summary>
        /// List all, ignoring cache if passed flag true
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <param name="ignoreCache"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel, bool ignoreCache);

        /// <summary>
        /// Get all infor by query
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel queryModel);

        /// <summary>
        /// Get Count
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<int> GetCountAsync(Guid applicationId, NodeQueryModel queryModel);

        /// <summary>
        /// Check folder contains children
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="parentNodeId"></param>
        /// <returns></returns>
        Task<bool> ContainsChild(Guid applicationId, Guid parentNodeId);

        /// <summary>
        /// Check folder contains children
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="parentNodeId"></param>
        /// <returns></returns>
        Task<bool> ContainsChild(Guid applicationId, string type, Guid parentNodeId);

        /// <summary>
        /// Get ancestors
        /// </summary>
        /// <param name="childNodeId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? childNodeId);

        /// <summary>
        /// Get ancestors with flag isLoop
        /// </summary>
        /// <param name="childNodeId"></param>
        /// <param name="isLoop"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? childNodeId, bool isLoop);

        /// <summary>
        /// Get ancestors of a node
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="node"></param>
        /// <param name="isLoop"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, NodeEntity node, bool isLoop);

        /// <summary>
        /// Get ancestors (check type)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="childNodeId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, string type, Guid? childNodeId);

        /// <summary>
        /// Get descendants
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, Guid? parentFolderId);

        /// <summary>
        /// Get descendants (check type)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, string type, Guid? parentFolderId);

        /// <summary>
        /// Add or update a row
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeInfo"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity nodeInfo, Guid actorId);

        /// <summary>
        /// Add row(s) or Update row(s)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="actorId">Nullable because we don't allow update actor info. So if this value is null, don’t assign.</param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid? actorId);

        /// <summary>
        /// Save nodes including config
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodes"></param>
        /// <param name="loopUpdateCompletePath"></param>
        /// <param name="refreshCache"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool loopUpdateCompletePath, bool refreshCache, Guid? actorId);

        /// <summary>
        /// The single-field save methods each take one nodeId and return the resulting NodeEntity.
        /// Their actorId is nullable, matching the batch SaveAsync overloads. UpdatePatchInfoAsync,
        /// DeleteAsync and SetRelatedFolder require a non-null actor, so a caller without an actor
        /// can use only the nullable-actor members.
        /// </summary>
        Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string keywords, Guid? actorId);

        /// <summary>
        /// Same shape as SaveKeywordsAsync, but for the description text. A null actorId is allowed
        /// here.
        /// </summary>
        Task<NodeEntity> SaveDescriptionAsync(Guid applicationId, Guid nodeId, string description, Guid? actorId);

        /// <summary>
        /// Same shape as SaveKeywordsAsync, but for the content text. The node is identified by id
        /// alone, not by code or type.
        /// </summary>
        Task<NodeEntity> SaveContentAsync(Guid applicationId, Guid nodeId, string content, Guid? actorId);

        /// <summary>
        /// Labels are passed as a concrete List&lt;LabelsObj&gt;, not as free text like the keyword
        /// and description savers. What an empty list does to existing labels is left to the
        /// implementation.
        /// </summary>
        Task<NodeEntity> SaveLabelsAsync(Guid applicationId, Guid nodeId, List<LabelsObj> labelsObjs, Guid? actorId);

        /// <summary>
        /// Unlike the single-node save methods above, this takes a list of ids and returns an int,
        /// not the saved entities. Callers needing the updated nodes must load them afterwards, for
        /// example with ListByIdsAsync. The list type is List&lt;Guid&gt;, so a caller holding an
        /// IEnumerable must materialise it first.
        /// </summary>
        Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, Guid? actorId);

        /// <summary>
        /// Update patch info
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="node"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<NodeEntity> UpdatePatchInfoAsync(Guid applicationId, Guid nodeId, NodeEntity node, Guid actorId);

        /// <summary>
        /// Update patch info (multi)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodes"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid actorId);

        /// <summary>
        /// Update patch info (multi) including config
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodes"></param>
        /// <param name="loopUpdateChildrenAcl"></param>
        /// <param name="loopUpdateCompletePath"></param>
        /// <param name="refreshCache"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool loopUpdateChildrenAcl, bool loopUpdateCompletePath, bool loopUpdateChildrenRelatedRoleCodes, bool refreshCache,
            Guid actorId);

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId, Guid actorId);

        /// <summary>
        /// Set related folder
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="actorId"></param>
        /// <param name="objectType"></param>
        /// <param name="objectId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<NodeEntity> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid nodeId, Guid actorId);

        /// <summary>
        /// Re-order and update
        /// </summary>
        /// <param name="applicationId"></param>
        /// <returns></returns>
        Task ReorderFolders(Guid applicationId);

        /// <summary>
        /// Invalid Cache
        /// </summary>
        /// <param name="applicationId"></param>
        /// <returns></returns>
        Task InvalidCache(Guid applicationId);

        /// <summary>
        /// Invalid Cache
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task InvalidCache(Guid applicationId, Guid nodeId);

        /// <summary>
        /// Invalid Cache
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        Task InvalidCache(Guid applicationId, string type);
    }
    #endregion
}
