/*
 * Serves folder and file nodes to callers as full response models for the acting user, and checks
 * the move, modify and delete flags those models carry. Most reads ask the injected node service
 * for entities and then convert each one with the inherited ConvertToNodeResponseModel. File nodes
 * are joined with their row in the file repository. A patch goes from PatchUpdateInfoAsync to
 * UpdateNodeRequestToFolder to UpdateNodeRequestToFile, so the node is updated before its linked
 * file. A delete removes the node first and then, for files, the file row.
 */
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Utils;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using System.Linq.Expressions;
using System.Text.Json;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Builds on NodeMngBaseService and uses its helpers, such as ListFoldersByOwnerAsync,
    /// ListNodesBySharedAsync and ConvertToNodeResponseModel.
    /// </summary>
    public class NodeBaseService : NodeMngBaseService, INodeBaseService
    {
        private readonly INodeService _nodeService;
        private readonly IFileRepository _fileRepository;

        public NodeBaseService(
            FileSettings fileSettings,
            INodeService nodeService,
            INodeRepository nodeRepository,
            IFileRepository fileRepository,
            IPermissionValidatorResolver permissionValidatorResolver
        ) : base(fileSettings, nodeRepository, fileRepository, permissionValidatorResolver)
        {
            _nodeService = nodeService;
            // The same repository is also passed to the base constructor; this field serves the
            // file lookups, patches and deletes below.
            _fileRepository = fileRepository;
        }

        public virtual async Task<Pagination<NodeFullResponseModel>> GetAllAsync(Guid applicationId, NodeQueryModel queryModel, RequestUser actor)
        {
            var entityPagingRes = await _nodeService.GetAllAsync(applicationId, queryModel);
            // The query's ancestor, descendant and check-children flags control how much each page
            // item is expanded during conversion.
            return await ConvertToNodeResponseModel(applicationId, entityPagingRes, actor, queryModel.GetAncestor, queryModel.GetDescendants, checkChildren: queryModel.CheckChildren);
        }

        public virtual async Task<IEnumerable<NodeFullResponseModel>> ListNodesByOwnersAsync(Guid applicationId, NodeQueryModel? queryModel, RequestUser actor)
        {
            var res = new List<NodeFullResponseModel>();
            // Owner items are listed when no type, Undefined or Folder is asked for; any other
            // type gives an empty list.
            if (queryModel?.NodeTypeObj is null or NodeTypeEnum.Undefined or NodeTypeEnum.Folder)
            {
                var folders = await ListFoldersByOwnerAsync(applicationId, actor);
                // Union with the empty list adds each converted folder, dropping items that the
                // default comparer finds equal; flags missing from a null query default to false.
                res = res.Union(await folders.SelectAsync(async x => await ConvertToNodeResponseModel(applicationId, x, actor, queryModel?.GetAncestor ?? false, queryModel?.CheckChildren ?? false))).ToList();

            }
            return res;
        }
        public virtual async Task<IEnumerable<NodeFullResponseModel>> LisNodesBySharedAsync(Guid applicationId,   NodeTypeEnum? nodeTypeObj, RequestUser actor)
        {
            var res = new List<NodeFullResponseModel>();
            // Uses the same type filter as the owner listing, so a File or any other type gives an
            // empty list.
            if(nodeTypeObj is null || nodeTypeObj == NodeTypeEnum.Undefined || nodeTypeObj == NodeTypeEnum.Folder)
            {
                var entities = await ListNodesBySharedAsync(applicationId, actor, true);
                // Conversion here uses the base method's default expansion, with no ancestor or
                // child flags passed.
                res = res.Union(await entities.SelectAsync(async x => await ConvertToNodeResponseModel(applicationId, x, actor))).ToList();
            }
            return res;
        }

        public virtual async Task<IEnumerable<NodeFullResponseModel>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj, RequestUser actor)
        {
            // The node service does the parent and type filtering; each entity is then converted
            // one at a time.
            var entities = await _nodeService.ListByParentAsync(applicationId, parentId, nodeTypeObj);
            return await entities.SelectAsync(async x => await ConvertToNodeResponseModel(applicationId, x, actor));
        }
        public virtual async Task<IEnumerable<NodeFullResponseModel>> ListNodesByLabelsAsync(Guid applicationId, NodeTypeEnum? nodeTypeObj, IEnumerable<string> labels, RequestUser actor)
        {
            // The base helper scopes the label search to the actor.
            var entities = await ListFoldersByLabelsByActorAsync(applicationId, labels, actor);
            return await entities.SelectAsync(async x => await ConvertToNodeResponseModel(applicationId, x, actor));
        }


        public virtual async Task<IEnumerable<LabelsObj>> ListLabelsByUserAsync(Guid applicationId, RequestUser user, bool includeFile)
        {
            // Labels are returned in ascending ObjectName order.
            return (await _nodeService.ListLabelsByUserAsync(applicationId, user, includeFile)).OrderBy(x => x.ObjectName);
        }

        public virtual async Task<NodeFullResponseModel?> FindAsync(Guid applicationId, Guid nodeId, RequestUser actor)
        {
            // Shortcut for a plain lookup that skips ancestors, descendants and file detail.
            return await FindAsync(applicationId, nodeId, false, false, false, actor);
        }
        public virtual async Task<NodeFullResponseModel?> FindAsync(Guid applicationId, Guid nodeId, bool getAncestors, bool getDescendants, bool getFileDetail, RequestUser actor)
        {
            var node = await _nodeService.FindAsync(applicationId, string.Empty, nodeId, getAncestors, getDescendants, getFileDetail, actor);
            // Non-file nodes are returned as they are; a null node falls through so that a file
            // row with this id can still be found.
            if (node is not null && node.NodeTypeObj != NodeTypeEnum.File)
            {
                return node;
            }

            // The file is looked up by the node's RelatedFileId when set, else by the node id
            // itself, matching how the node links to its file.
            var fileEntity = await _fileRepository.FindAsync(applicationId, node?.RelatedFileId ?? nodeId);
            // A file node is enriched with its file's metadata and URL.
            if (node is not null && fileEntity is not null)
            {
                node.FileMetadataObject = fileEntity.FileMetadataObject;
                node.FileUrl = fileEntity.FileUrl;

                return node;
            }
            else if (fileEntity is not null)
            {
                // There is no node, but a file row matches nodeId, so a node model is built from
                // the file; for example, an id known only to the file table still resolves.
                return await ConvertFileToNodeBase(applicationId, fileEntity, actor, false, false);
            }
            // A file node whose file row is missing is still returned, without file detail.
            return node;
        }

        public virtual async Task<NodeFullResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid nodeId, NodeBasePatchUpdateRequestModel model, RequestUser actor)
        {
            var exist = await FindAsync(applicationId, nodeId, actor);
            // A non-null ParentId marks the request as a move.
            if (model.ParentId != null)
            {
                if (exist.AllowToMove == false) throw new InvalidOperationException("NodeDoesNotAllowToMove");
                // A move that also changes other fields needs modify rights for them too.
                var moveOnly = new NodeBasePatchUpdateRequestModel { Id = model.Id, ParentId = model.ParentId, CreateWorkContentVersion = model.CreateWorkContentVersion };
                // Compares the request with a copy that keeps only Id, ParentId and
                // CreateWorkContentVersion; if the request also sets, for example, Content, the
                // JSON differs and AllowToModify is required.
                if (exist.AllowToModify == false && JsonSerializer.Serialize(model) != JsonSerializer.Serialize(moveOnly)) throw new InvalidOperationException("NodeDoesNotAllowToModify");
                if (model.ParentId.Value == exist.Id) throw new InvalidOperationException("NodeDoesNotAllowToMoveToCurrentNode");
                var descendants = (await _nodeService.GetDescendants(applicationId, nodeId)).Select(x => x.Id).ToList();
                // Rejecting a move under the node itself or under its descendants keeps the tree
                // free of cycles; for example, with A above B above C, moving A under C fails
                // because C is a descendant of A.
                if (descendants.Contains(model.ParentId.Value)) throw new InvalidOperationException("NodeDoesNotAllowToMoveToChildNode");

                // With no ACL in the request, the current ACL is the starting point for any merge.
                if (model.ACLObject == null) model.ACLObject = exist.ACLObject;

                // ACL items are merged in only when the parent really changes, so a move to the
                // same parent keeps the ACL as it is.
                if (model.ParentId != exist.ParentId)
                {
                    // Collects the ACL items of every ancestor of the new parent that has any.
                    var aclItems = (await _nodeService.GetAncestors(applicationId, model.ParentId)).Where(x => x.ACLObject is not null && x.ACLObject.ACLItems.Any()).SelectMany(x => x.ACLObject!.ACLItems).ToList();
                    var newACLItems = ACLUtils.CombineACLItems(model?.ACLObject?.ACLItems, aclItems);
                    // The merged ACL is rebuilt with the moved node's id as ObjectId.
                    model.ACLObject = new ACLObject { ObjectId = nodeId.ToString(), ACLItems = newACLItems.ToList() };
                }
            }
            else
            {
                // Without a parent the request only edits fields, so it needs modify rights.
                if (exist.AllowToModify == false) throw new InvalidOperationException("NodeDoesNotAllowToModify");
            }

            // The node as found before the patch acts as the old node, supplying its status and
            // sort order.
            await UpdateNodeRequestToFolder(applicationId, exist, model, actor);

            // Reading the node again returns its state after the update, with current flags and
            // file detail.
            return await FindAsync(applicationId, nodeId, actor);
        }

        public virtual async Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity node, RequestUser actor)
        {
            return await _nodeService.SaveAsync(applicationId, node, true, false, actor);
        }

        public virtual async Task<NodeFullResponseModel?> DeleteAsync(Guid applicationId, Guid nodeId, RequestUser actor)
        {
            // Ancestors are loaded for the lookup, and the node type is read here because the node
            // is gone after deletion.
            var currentNode = await FindAsync(applicationId, nodeId, true, false, false, actor);
            if (currentNode == null)
            {
                throw new NotFoundException("NodeNotFound");
            }
            if (currentNode.AllowToDelete == false)
            {
                throw new InvalidOperationException("NodeDoesNotAllowToDelete");
            }

            var deletedNode = await _nodeService.DeleteAsync(applicationId, nodeId, actor);

            if (currentNode.NodeTypeObj == NodeTypeEnum.File)
            {
                // The file row is removed by RelatedFileId when set, else by the node id, the same
                // rule FindAsync uses to find it.
                if (deletedNode!.RelatedFileId.HasValue)
                    await _fileRepository.DeleteAsync(applicationId, deletedNode.RelatedFileId.Value);
                else
                    await _fileRepository.DeleteAsync(applicationId, deletedNode.Id);
            }

            // The response is built from the entity returned by the delete.
            return await ConvertToNodeResponseModel(applicationId, deletedNode, actor);
        }

        public virtual async Task<List<NodeFullResponseModel>> DeleteManyAsync(Guid applicationId, Guid[] nodeIds, RequestUser actor)
        {
            var res = new List<NodeFullResponseModel>();

            // Deletes run one after another; an id that throws stops the loop, and deletions
            // already done are not undone here.
            foreach (var nodeId in nodeIds)
            {
                var deletedItem = await DeleteAsync(applicationId, nodeId, actor);
                if (deletedItem is not null) { res.Add(deletedItem); }
            }
            return res;
        }

        public virtual async Task<NodeFullResponseModel> UpdateNodeRequestToFolder(Guid applicationId, NodeFullResponseModel oldNode, NodeBasePatchUpdateRequestModel model, RequestUser actor)
        {
            // AutoMap copies the matching properties; the lines below set fields that need JSON
            // serialization or must be set only when present.
            var newNode = model.AutoMap<NodeBasePatchUpdateRequestModel, NodeEntity>();

            // Metadata objects are stored as JSON strings on the entity.
            if (model.MetadataContentObj != null)
                newNode.MetadataContentJson = JsonSerializer.Serialize(model.MetadataContentObj);
            if (model.MetadataObj != null)
                newNode.MetadataJson = JsonSerializer.Serialize(model.MetadataObj);

            if (model.RelatedRoleCodeObjects != null)
                newNode.RelatedRoleCodeObjects = model.RelatedRoleCodeObjects;
            if (model.LabelsObjs != null)
            {
                newNode.LabelsObjs = model.LabelsObjs;
            }
            if (model.ACLObject is not null) newNode.ACLObject = model.ACLObject;

            // Nullable flags overwrite the entity only when the request supplies them.
            if (model.IsSearchable != null)
                newNode.IsSearchable = model.IsSearchable.Value;
            if (model.IsPublish != null) 
                newNode.IsPublish = model.IsPublish.Value;
            // Unlike the flags, an absent status is filled from the old node rather than left
            // unset.
            if (model.StatusObj != null)
                newNode.StatusObj = model.StatusObj.Value;
            else
            {
                newNode.StatusObj = oldNode.StatusObj;
            }
            if (model.Content != null)
                newNode.Content = model.Content;

            // The sort order always comes from the old node, so this patch path cannot change it.
            newNode.SortOrder = oldNode.SortOrder;
            newNode.Id = oldNode.Id; // merge update

            // A single-entity batch is sent, and CreateWorkContentVersion is passed through.
            var updatedNodes = await _nodeService.PatchUpdateInfoAsync(applicationId, new[] { newNode }, model.CreateWorkContentVersion, actor);
            var retVal = updatedNodes.FirstOrDefault();

            if (retVal is not null)
            {
                // A node with a linked file gets the same patch applied to the file.
                if (retVal.RelatedFileId.HasValue)
                {
                    await UpdateNodeRequestToFile(applicationId, retVal.RelatedFileId.Value, model, actor);
                }
            }

            return retVal;
        }

        public virtual async Task<FileEntity> UpdateNodeRequestToFile(Guid applicationId, Guid fileId, NodeBasePatchUpdateRequestModel model, RequestUser actor)
        {
            // Mirrors the node mapping but sets no MetadataObj, status or content on the file.
            var newFile = model.AutoMap<NodeBasePatchUpdateRequestModel, FileEntity>();

            if (model.MetadataContentObj != null)
                newFile.MetadataContentJson = JsonSerializer.Serialize(model.MetadataContentObj);

            if (model.RelatedRoleCodeObjects != null)
                newFile.RelatedRoleCodeObjects = model.RelatedRoleCodeObjects;
            if (model.LabelsObjs != null)
            {
                newFile.LabelsObjs = model.LabelsObjs;
            }
            if (model.ACLObject is not null) newFile.ACLObject = model.ACLObject;

            if (model.IsSearchable != null) 
                newFile.IsSearchable = model.IsSearchable.Value;
            if (model.IsPublish != null) 
                newFile.IsPublish = model.IsPublish.Value;

            // The actor's UserId is passed along with the file patch.
            return await _fileRepository.PatchUpdateAsync(applicationId, fileId, newFile, actor.UserId);
        }
    }
}
