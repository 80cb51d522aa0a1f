/*
 * Manages nodes (folders and other items in a tree), mostly by delegating reads to the node
 * repository and wrapping writes in a fixed pipeline. Folder listings by owner, manager, role,
 * label or sharing are found first and then expanded to their descendants through
 * GetDescendantsByFoldersAsync. Each save, patch or delete runs the registered before-interceptors
 * in ascending Order, then the repository call, then the after-interceptors. A save can also
 * snapshot the node into work content: the prior state overwrites the latest version, and the
 * saved state becomes a new version. Reads that return response models can attach ancestors and
 * per-user permissions through the permission validator resolved for the application.
 */
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Business.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeService : NodeMngBaseService, INodeService, IFolderService
    {
        private readonly INodeRepository _nodeRepository;
        private readonly IWorkContentService _workContentService;
        private readonly IFileRepository _fileRepository;
        private readonly IPermissionValidatorResolver _permissionValidatorResolver;
        /// <summary>
        /// Interceptor sets run around every save, patch and delete in ascending Order; a null or
        /// empty set is skipped, so none need be registered.
        /// </summary>
        protected readonly IEnumerable<INodeBeforeSavedInterceptor> _nodeBeforeSavedInterceptors;
        protected readonly IEnumerable<INodeAfterSavedInterceptor> _nodeAfterSavedInterceptors;
        protected readonly IEnumerable<Nodes.Interceptors.INodeAfterDeletedInterceptor> _nodeAfterDeletedInterceptors;
        protected readonly IEnumerable<Nodes.Interceptors.INodeBeforeDeletedInterceptor> _nodeBeforeDeletedInterceptors;

        /// <summary>
        /// The settings, both repositories and the validator resolver go to NodeMngBaseService,
        /// while this class keeps its own references for the calls made below.
        /// </summary>
        public NodeService(FileSettings fileSettings,
                           INodeRepository nodeRepository,
                           IWorkContentService workContentService,
                           IFileRepository fileRepository,
                           IPermissionValidatorResolver permissionValidatorResolver,
                           IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
                           IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
                           IEnumerable<Nodes.Interceptors.INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
                           IEnumerable<Nodes.Interceptors.INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors)
            : base(fileSettings, nodeRepository, fileRepository, permissionValidatorResolver)
        {
            _nodeRepository = nodeRepository;
            _permissionValidatorResolver = permissionValidatorResolver;
            _workContentService = workContentService;
            _fileRepository = fileRepository;
            _nodeBeforeSavedInterceptors = nodeBeforeSavedInterceptors;
            _nodeAfterSavedInterceptors = nodeAfterSavedInterceptors;
            _nodeAfterDeletedInterceptors = nodeAfterDeletedInterceptors;
            _nodeBeforeDeletedInterceptors = nodeBeforeDeletedInterceptors;
        }

        public Task<IEnumerable<NodeIdsExistResponseModel>> IsNodeIdsExistAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            return _nodeRepository.IsNodeIdsExistAsync(applicationId, nodeIds);
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj)
        {
            return _nodeRepository.ListByParentAsync(applicationId, parentId, nodeTypeObj);
        }

        /// <summary>
        /// The folders tied to any of the given role codes are fetched first and then expanded, so
        /// the result covers those folders' subtrees, not only the directly linked folders.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByRelatedRolesDescendantsAsync(Guid applicationId, IEnumerable<string> roleCodes)
        {
            var nodes = await _nodeRepository.ListNodesByRelatedRolesAsync(applicationId, roleCodes);
            return await GetDescendantsByFoldersAsync(applicationId, nodes);
        }

        /// <summary>
        /// The label filter is applied with the actor's view through
        /// ListFoldersByLabelsByActorAsync before the descendant expansion.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByLabelsDescendantsAsync(Guid applicationId, IEnumerable<string> labels, RequestUser actor)
        {
            var nodes = await ListFoldersByLabelsByActorAsync(applicationId, labels, actor);
            return await GetDescendantsByFoldersAsync(applicationId, nodes);
        }

        /// <summary>
        /// Nodes without labels are skipped, and labels are de-duplicated by ObjectCode, keeping
        /// the first one met; two nodes both labelled with code "A" give one "A" entry, taken from
        /// whichever node came first. The null passed in gives no extra filter to
        /// ListNodesByUserAsync.
        /// </summary>
        public virtual async Task<IEnumerable<Framework.Entities.LabelsObj>> ListLabelsByUserAsync(Guid applicationId, RequestUser actor, bool includeFile)
        {
            return (await ListNodesByUserAsync(applicationId, actor, null, includeFile))
                    .Where(x => x.LabelsObjs != null)
                    .SelectMany(x => x.LabelsObjs)
                    .GroupBy(p => new { p.ObjectCode })
                    .Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Only folders whose Type equals the given string count, and the duplicate removal relies
        /// on LabelsObj's own equality rather than on ObjectCode as in ListLabelsByUserAsync.
        /// </summary>
        public virtual async Task<IEnumerable<LabelsObj>> ListLabelsByUserFoldersAsync(Guid applicationId, string type, RequestUser user)
        {
            var folders = await ListFoldersByUserAsync(applicationId, user, null);

            return folders.Where(x => x.Type == type && x.LabelsObjs != null)
                          .SelectMany(x => x.LabelsObjs)
                          .Distinct();
        }

        public virtual Task<IEnumerable<NodeEntity>> ListFoldersByUserAsync(Guid applicationId, RequestUser actor)
        {
            return ListFoldersByUserAsync(applicationId, actor, null);
        }

        /// <summary>
        /// The Type match is an exact string comparison done in memory after loading every folder
        /// the actor can list.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByUserAsync(Guid applicationId, string type, RequestUser actor)
        {
            var folders = await ListFoldersByUserAsync(applicationId, actor, null);
            return folders.Where(x => x.Type == type);
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByOwnerDescendantsAsync(Guid applicationId, RequestUser actor)
        {
            var foldersByOwner = await ListFoldersByOwnerAsync(applicationId, actor);
            return await GetDescendantsByFoldersAsync(applicationId, foldersByOwner);
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByManagerDescendantsAsync(Guid applicationId, RequestUser actor)
        {
            var foldersByManager = await ListFoldersByManagerAsync(applicationId, actor);
            return await GetDescendantsByFoldersAsync(applicationId, foldersByManager);
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersBySharedDescendantsAsync(Guid applicationId, RequestUser actor)
        {
            var foldersByShared = await ListNodesBySharedAsync(applicationId, actor, true);
            return await GetDescendantsByFoldersAsync(applicationId, foldersByShared);
        }

        /// <summary>
        /// No descendant expansion is done here: the result is the union of owned folders and
        /// folders shared with the actor as editable, with duplicates removed by NodeEntity
        /// equality through Union.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListEditableFoldersByMeDescendantsAsync(Guid applicationId, RequestUser actor)
        {
            var foldersByOwner = await ListFoldersByOwnerAsync(applicationId, actor);
            var foldersByShared = await ListEditableFoldersBySharedAsync(applicationId, actor);
            return foldersByOwner.ToList().Union(foldersByShared.ToList());
        }

        /// <summary>
        /// Filters the combined owned-plus-editable set by exact Type.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListEditableFoldersByMeDescendantsAsync(Guid applicationId, string type, RequestUser actor)
        {
            var folders = await ListEditableFoldersByMeDescendantsAsync(applicationId, actor);
            return folders.Where(x => x.Type == type);
        }


        public virtual Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId)
        {
            return _nodeRepository.ListFoldersByRelatedObjectId(applicationId, relatedObjectId);
        }

        public Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            return _nodeRepository.ListByIdsAsync(applicationId, nodeIds);
        }

        public virtual Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, NodeQueryModel queryModel)
        {
            return _nodeRepository.ListIdObjectsAsync(applicationId, queryModel);
        }

        /// <summary>
        /// The default listing goes through the cache; the overload below lets callers bypass it.
        /// </summary>
        public Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel)
        {
            return ListAllAsync(applicationId, queryModel, false);
        }

        public Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel, bool ignoreCache)
        {
            return _nodeRepository.ListAllAsync(applicationId, queryModel, ignoreCache);
        }

        public virtual Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? nodeId)
        {
            return _nodeRepository.GetAncestors(applicationId, nodeId);
        }

        public virtual Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, Guid nodeId)
        {
            return _nodeRepository.GetDescendants(applicationId, nodeId);
        }

        public virtual Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, string type, Guid nodeId)
        {
            return _nodeRepository.GetDescendants(applicationId, type, nodeId);
        }

        public virtual Task<int> GetCountAsync(Guid applicationId, NodeQueryModel query)
        {
            return _nodeRepository.GetCountAsync(applicationId, query);
        }

        /// <summary>
        /// The third argument to the repository lookup is fixed to false. Ancestors are loaded only
        /// when the mapped result is non-null and getAncestors is set, and they are mapped to the
        /// slim SimpleNodeBaseResponseModel without any per-user filtering or permissions.
        /// </summary>
        public virtual async Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId, bool getAncestors)
        {
            var entity = await _nodeRepository.FindAsync(applicationId, nodeId, false);
            var res = entity.AutoMap<NodeEntity, NodeFullResponseModel>();
            if (res != null && getAncestors)
            {
                var ancestors = await _nodeRepository.GetAncestors(applicationId, res.Id);
                res.Ancestors = ancestors.ToList().AutoMap<NodeEntity, SimpleNodeBaseResponseModel>();
            }
            return res;
        }

        /// <summary>
        /// The actor-less lookup always includes ancestors.
        /// </summary>
        public virtual Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId)
        {
            return FindAsync(applicationId, nodeId, true);
        }

        /// <summary>
        /// The empty type and all-false flags make this a plain lookup with no ancestors,
        /// descendants or file detail, but still converted for the actor.
        /// </summary>
        public virtual Task<NodeFullResponseModel> FindAsync(Guid applicationId, Guid nodeId, RequestUser actor)
        {
            return FindAsync(applicationId, string.Empty, nodeId, false, false, false, actor);
        }


        /// <summary>
        /// A missing node throws FileNotFoundException with "NodeNotFound" rather than returning
        /// null. Root nodes never get ancestors or descendants, even when the caller asks for them,
        /// and children are not checked.
        /// </summary>
        public virtual async Task<NodeFullResponseModel> FindAsync(Guid applicationId, string type, Guid nodeId, bool getAncestors, bool getDescendants, bool getFileDetail, RequestUser actor)
        {
            var entity = await _nodeRepository.FindAsync(applicationId, type, nodeId);
            if (entity == null)
            {
                throw new FileNotFoundException("NodeNotFound");
            }

            return await ConvertToNodeResponseModel(applicationId, entity, actor,
                getAncestor: getAncestors && entity.NodeTypeObj != NodeTypeEnum.Root,
                getDescendants: getDescendants && entity.NodeTypeObj != NodeTypeEnum.Root, checkChildren: false, getFileDetail);
        }

        /// <summary>
        /// This overload always requests ancestors and so also fills permissions.
        /// </summary>
        public virtual Task<NodeFullResponseModel> FindAsync(Guid applicationId, string type, Guid nodeId, RequestUser actor)
        {
            return FindAsync(applicationId, type, nodeId, true, actor);
        }

        public virtual async Task<NodeFullResponseModel> FindAsync(Guid nodeId)
        {
            var entity = await _nodeRepository.FindAsync(nodeId);
            return entity.AutoMap<NodeEntity, NodeFullResponseModel>();
        }

        /// <summary>
        /// Unlike the entity-only FindAsync, permissions are set only inside the ancestor branch:
        /// with getAncestors false the result has no permission fields filled. The validator
        /// receives the full ancestor chain, while the Ancestors shown to the caller are the subset
        /// GetUserNodeAncestorsAsync returns for the actor.
        /// </summary>
        public virtual async Task<NodeFullResponseModel> FindAsync(Guid applicationId, string type, Guid nodeId, bool getAncestors, RequestUser actor)
        {
            var entity = await _nodeRepository.FindAsync(applicationId, type, nodeId);
            var res = entity.AutoMap<NodeEntity, NodeFullResponseModel>();

            if (getAncestors == true)
            {
                // res?.Id lets a missing node reach the repository with a null id instead of
                // throwing here.
                var ancestors = await _nodeRepository.GetAncestors(applicationId, res?.Id);

                // Fill permission
                if (ancestors != null)
                {
                    var permissionValidator = await _permissionValidatorResolver.GetPermissionValidator(applicationId.ToString());
                    permissionValidator.SetModelPermission(res, actor, ancestors);

                    var ancestorsUser = await GetUserNodeAncestorsAsync(applicationId, ancestors, actor);

                    res.Ancestors = ancestorsUser?.ToList().AutoMap<NodeEntity, SimpleNodeBaseResponseModel>();
                }
            }

            return res;
        }

        public virtual async Task<NodeFullResponseModel> FindByCodeAsync(Guid applicationId, string code)
        {
            var entity = await _nodeRepository.FindByCodeAsync(applicationId, code);
            return entity.AutoMap<NodeEntity, NodeFullResponseModel>();
        }

        public virtual async Task<NodeFullResponseModel> FindByCodeAsync(Guid applicationId, string type, string code)
        {
            var entity = await _nodeRepository.FindByCodeAsync(applicationId, type, code);
            return entity.AutoMap<NodeEntity, NodeFullResponseModel>();
        }

        /// <summary>
        /// A code is free when no node of that type uses it, or when the node using it is the one
        /// being edited. Example: code "X" belongs to node N; id = N gives true, while id = null or
        /// any other id gives false.
        /// </summary>
        public virtual async Task<bool> IsCodeAvailableAsync(Guid applicationId, string type, string code, Guid? id)
        {
            var node = await FindByCodeAsync(applicationId, type, code);
            if (node == null) return true;
            return id == node.Id;
        }

        public virtual Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, RequestUser actor)
        {
            return SaveAsync(applicationId, nodeEntity, false, false, actor);
        }

        public virtual Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, RequestUser actor)
        {
            return SaveAsync(applicationId, nodeEntity, getAncestors, false, actor);
        }

        /// <summary>
        /// Steps run in this order: metadata validation, FillNodeInfo, load of the stored node,
        /// optional snapshot of the old state, before-interceptors, persist, after-interceptors,
        /// optional new version, then a re-read. Interceptors see both the stored state and the
        /// incoming or saved one, so moving the load after the persist would hand them the new
        /// state twice.
        /// </summary>
        public virtual async Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, bool createNewWorkContentVersion, RequestUser actor)
        {
            ValidateMetadataOfNodes([nodeEntity]);
            await FillNodeInfo(applicationId, nodeEntity, actor);
            // The caller is the recorded actor, as in the batch save, even when the node carries
            // its creator's CreatedByUserId.
            var actorId = actor.UserId;

            // Null for a node that does not exist yet, and interceptors receive that null as the
            // current node.
            NodeEntity currentNode = await _nodeRepository.FindAsync(applicationId, nodeEntity.Id);
            if (createNewWorkContentVersion && currentNode != null)
            {
                // The stored state is written over the latest work-content version
                // (createNewVersion false), so the pre-edit content is kept before the change
                // lands.
                await SaveWorkContent(applicationId, new List<NodeEntity>() { currentNode }, false, actorId);
            }

            if (_nodeBeforeSavedInterceptors != null && _nodeBeforeSavedInterceptors.Any())
            {
                foreach (var interceptor in _nodeBeforeSavedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, currentNode, nodeEntity, actor);
                }
            }

            // The repository result, not the incoming entity, feeds the after-interceptors and the
            // new version, so values filled during persistence are included.
            var res = await _nodeRepository.SaveAsync(applicationId, nodeEntity, actorId);

            if (_nodeAfterSavedInterceptors != null && _nodeAfterSavedInterceptors.Any())
            {
                foreach (var interceptor in _nodeAfterSavedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, currentNode, res, actor);
                }
            }

            if (createNewWorkContentVersion)
            {
                // A fresh work-content version records the saved state alongside the overwritten
                // previous one.
                await SaveWorkContent(applicationId, new List<NodeEntity>() { res }, true, actorId);
            }

            // The saved node is re-read with an empty type so the response carries permissions
            // and, when asked, the actor's visible ancestors.
            return await FindAsync(applicationId, string.Empty, res.Id, getAncestors, actor);
        }

        /// <summary>
        /// Batch save defaults: no work-content versions, complete-path updates looped, results
        /// returned.
        /// </summary>
        public virtual async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, RequestUser actor)
        {
            return await SaveAsync(applicationId, nodes, false, actor);
        }

        /// <summary>
        /// An existing node with the code is returned unchanged. Otherwise every segment of
        /// CompleteCode other than Code becomes a node chained under the previous one, and the
        /// target goes under the last. Example: CompleteCode "a/b/c", CompleteName "A/B/C", Code
        /// "c" creates a (no parent), b (parent a), then c (parent b).
        /// </summary>
        public virtual async Task<NodeFullResponseModel> CreateNodeByCodeIfNotExist(Guid applicationId, NodeCreateIfNotExistRequestModel model, RequestUser actor)
        {
            var entity = await FindByCodeAsync(applicationId, model.Code);
            if (entity != null) return entity;

            var nodeList = new List<NodeEntity>();
            var code = model.Code;
            // Codes and names are paired by index, which is why their segment counts must match.
            var splitedCode = model.CompleteCode.Split('/');
            var splitedName = model.CompleteName.Split('/');

            // "a/b" against "A/B/C" gives 2 and 3 segments and throws ArgumentException before
            // anything is saved.
            if (splitedCode.Length != splitedName.Length)
            {
                throw new ArgumentException("The complete code or complete name are not correct.");
            }

            // Stays null when the path contains only the target code, giving the new node no parent.
            Guid? parentId = null;
            for (var i = 0; i < splitedCode.Length; i++)
            {
                // Every segment equal to the target code is skipped, wherever it sits in the path,
                // so the target is not created twice.
                if (splitedCode[i] != code)
                {
                    var elementCode = splitedCode[i];
                    // Each element hangs under the one before it, so after the loop parentId holds
                    // the id of the last non-target element. The target node is attached to that.
                    var elementId = GuidUtils.GenerateGuidFromString($"Default-{applicationId}-{elementCode}");
                    var elementModel = NodeUtils.CreateDefaultNode(applicationId, elementId, splitedCode[i], splitedName[i], actor.UserId, parentId);
                    parentId = elementId;
                    nodeList.Add(elementModel);
                }
            }

            // The target's id is built from the same pattern as the path elements.
            var nodeId = GuidUtils.GenerateGuidFromString($"Default-{applicationId}-{code}");
            var node = NodeUtils.CreateDefaultNode(applicationId: applicationId,
                                                   parentId: parentId,
                                                   nodeId: nodeId,
                                                   code: code,
                                                   name: model.Name,
                                                   createdUserId: actor.UserId);

            // Labels, image and description come only from the request for the target node; the
            // path elements keep NodeUtils defaults.
            node.LabelsObjs = model.LabelsObjs;
            node.ImageUrl = model.ImageUrl;
            node.Description = model.Description;

            nodeList.Add(node);

            // Parents come before children in nodeList, so each element is saved before anything
            // hangs under it. returnResult false skips building responses, and the node is looked
            // up again by code instead.
            await SaveAsync(applicationId, nodeList, false, true, actor, false);
            entity = await FindByCodeAsync(applicationId, model.Code);

            return entity;
        }

        public virtual Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor)
        {
            return SaveAsync(applicationId, nodes, createNewWorkContentVersion, true, actor, true);
        }

        public virtual Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, bool loopUpdateCompletePath, RequestUser actor)
        {
            return SaveAsync(applicationId, nodes, createNewWorkContentVersion, loopUpdateCompletePath, actor, true);
        }

        public virtual Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, bool loopUpdateCompletePath, RequestUser actor, bool returnResult)
        {
            return SaveAsync(applicationId, nodes, createNewWorkContentVersion, loopUpdateCompletePath, actor, returnResult, false);
        }

        /// <summary>
        /// Each node goes through the same steps as the single save, one at a time and in order, so
        /// interceptors and work-content snapshots run per node. The repository is called with a
        /// one-element list, passing loopUpdateCompletePath and false for its other flag.
        /// </summary>
        public virtual async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, bool loopUpdateCompletePath, RequestUser actor, bool returnResult, bool getAncestors)
        {
            List<NodeFullResponseModel> result = new List<NodeFullResponseModel>();
            foreach (var node in nodes)
            {
                ValidateMetadataOfNodes([node]);
                await FillNodeInfo(applicationId, node, actor);

                var actorId = actor.UserId;

                NodeEntity currentNode = await _nodeRepository.FindAsync(applicationId, node.Id);
                if (createNewWorkContentVersion && currentNode != null)
                {
                    await SaveWorkContent(applicationId, new List<NodeEntity>() { currentNode }, false, actorId);
                }

                if (_nodeBeforeSavedInterceptors != null && _nodeBeforeSavedInterceptors.Any())
                {
                    foreach (var interceptor in _nodeBeforeSavedInterceptors.OrderBy(x => x.Order))
                    {
                        await interceptor.Intercept(applicationId, currentNode, node, actor);
                    }
                }

                // Only the first repository result is used, since a single node was sent.
                var upsertResult = await _nodeRepository.SaveAsync(applicationId, new List<NodeEntity>() { node }, loopUpdateCompletePath, false, actorId);
                var res = upsertResult.FirstOrDefault();

                if (_nodeAfterSavedInterceptors != null && _nodeAfterSavedInterceptors.Any())
                {
                    foreach (var interceptor in _nodeAfterSavedInterceptors.OrderBy(x => x.Order))
                    {
                        await interceptor.Intercept(applicationId, currentNode, res, actor);
                    }
                }

                // The mapped response has no permissions or ancestors unless getAncestors is set
                // below.
                var nodeFull = res.AutoMap<NodeEntity, NodeFullResponseModel>();
                if (createNewWorkContentVersion)
                {
                    await SaveWorkContent(applicationId, new List<NodeEntity>() { res }, true, actorId);
                }

                // With returnResult false, nodes are still saved but the returned list stays
                // empty.
                if (returnResult == true)
                {
                    if (!getAncestors)
                    {
                        result.Add(nodeFull);
                    }
                    else
                    {
                        // Permissions are computed from the full ancestor chain, while the
                        // Ancestors exposed on the response are only those
                        // GetUserNodeAncestorsAsync keeps for the actor.
                        var ancestors = await _nodeRepository.GetAncestors(applicationId, nodeFull.Id);

                        var permissionValidator = await _permissionValidatorResolver.GetPermissionValidator(applicationId.ToString());
                        permissionValidator.SetModelPermission(nodeFull, actor, ancestors);

                        var userAncestors = await GetUserNodeAncestorsAsync(applicationId, ancestors, actor);

                        nodeFull.Ancestors = userAncestors.ToList().AutoMap<NodeEntity, SimpleNodeBaseResponseModel>();
                        result.Add(nodeFull);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Keywords, content and searchability writes go straight to the repository, with no
        /// interceptors and no work-content versions, and record actor.UserId as the modifier.
        /// </summary>
        public virtual Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string keywords, RequestUser actor)
        {
            return _nodeRepository.SaveKeywordsAsync(applicationId, nodeId, keywords, actor.UserId);
        }

        public virtual Task<NodeEntity> SaveContentAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor)
        {
            return _nodeRepository.SaveContentAsync(applicationId, nodeId, content, actor.UserId);
        }

        public virtual Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, RequestUser actor)
        {
            return _nodeRepository.SaveIsSearchableAsync(applicationId, nodeIds, isSearchable, actor.UserId);
        }

        /// <summary>
        /// The route id overwrites node.Id on the caller's own entity before the patch.
        /// </summary>
        public virtual async Task<NodeFullResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid nodeId, NodeEntity node, RequestUser actor)
        {
            node.Id = nodeId;
            var res = await PatchUpdateInfoAsync(applicationId, new List<NodeEntity>() { node }, false, actor);

            return res.FirstOrDefault();
        }

        /// <summary>
        /// Same as above, with the option to record work-content versions around the patch.
        /// </summary>
        public virtual async Task<NodeFullResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid nodeId, NodeEntity node, bool createNewWorkContentVersion, RequestUser actor)
        {
            node.Id = nodeId;
            var res = await PatchUpdateInfoAsync(applicationId, new List<NodeEntity>() { node }, createNewWorkContentVersion, actor);

            return res.FirstOrDefault();
        }

        public virtual Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, RequestUser actor)
        {
            return PatchUpdateInfoAsync(applicationId, nodes, false, actor);
        }

        /// <summary>
        /// Follows the batch save steps but skips ValidateMetadataOfNodes and persists through
        /// UpdatePatchInfoAsync. Every patched node is returned, mapped without permissions or
        /// ancestors.
        /// </summary>
        public virtual async Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor)
        {
            List<NodeFullResponseModel> result = new List<NodeFullResponseModel>();
            foreach (var node in nodes)
            {
                await FillNodeInfo(applicationId, node, actor);
                var actorId = actor.UserId;

                NodeEntity currentNode = await _nodeRepository.FindAsync(applicationId, node.Id);
                if (createNewWorkContentVersion && currentNode != null)
                {
                    await SaveWorkContent(applicationId, new List<NodeEntity>() { currentNode }, false, actorId);
                }

                if (_nodeBeforeSavedInterceptors != null && _nodeBeforeSavedInterceptors.Any())
                {
                    foreach (var interceptor in _nodeBeforeSavedInterceptors.OrderBy(x => x.Order))
                    {
                        await interceptor.Intercept(applicationId, currentNode, node, actor);
                    }
                }

                // The repository result replaces the incoming node for the after-interceptors and
                // the new work-content version, as in the save paths.
                var upsertResult = await _nodeRepository.UpdatePatchInfoAsync(applicationId, new List<NodeEntity>() { node }, actor.UserId);
                var res = upsertResult.FirstOrDefault();

                if (_nodeAfterSavedInterceptors != null && _nodeAfterSavedInterceptors.Any())
                {
                    foreach (var interceptor in _nodeAfterSavedInterceptors.OrderBy(x => x.Order))
                    {
                        await interceptor.Intercept(applicationId, currentNode, res, actor);
                    }
                }

                var nodeFull = res.AutoMap<NodeEntity, NodeFullResponseModel>();
                if (createNewWorkContentVersion)
                {
                    await SaveWorkContent(applicationId, new List<NodeEntity>() { res }, true, actorId);
                }

                result.Add(nodeFull);
            }
            return result;
        }

        /// <summary>
        /// This untyped delete does no check for child nodes or files. Before-interceptors get the
        /// entity as stored before deletion, null if absent, and after-interceptors get what the
        /// repository delete returns.
        /// </summary>
        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId, RequestUser actor)
        {
            var exist = await _nodeRepository.FindAsync(applicationId, nodeId);

            if (_nodeBeforeDeletedInterceptors != null && _nodeBeforeDeletedInterceptors.Any())
            {
                foreach (var interceptor in _nodeBeforeDeletedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, exist, actor);
                }
            }

            var node = await _nodeRepository.DeleteAsync(applicationId, nodeId, actor.UserId);

            if (_nodeAfterDeletedInterceptors != null && _nodeAfterDeletedInterceptors.Any())
            {
                foreach (var interceptor in _nodeAfterDeletedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, node, actor);
                }
            }


            return node;
        }

        /// <summary>
        /// Deletion is refused with "FolderContainsChildren" when the node has a child node of the
        /// given type or at least one file directly under it. Interceptors run only after both
        /// checks pass.
        /// </summary>
        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, string type, Guid nodeId, RequestUser actor)
        {
            if (await _nodeRepository.ContainsChild(applicationId, type, nodeId))
            {
                throw new InvalidOperationException("FolderContainsChildren");
            }
            // A page size of 1 is enough because only whether any file exists matters; either a
            // non-zero TotalRecords or a non-empty page counts as occupied.
            var files = await _fileRepository.GetAllAsync(applicationId, new FileQueryModel
            {
                PageSize = 1,
                ParentId = nodeId
            });
            if (files.TotalRecords != 0 || files.Content.Any())
            {
                throw new InvalidOperationException("FolderContainsChildren");
            }
            var exist = await _nodeRepository.FindAsync(applicationId, nodeId);
            if (_nodeBeforeDeletedInterceptors != null && _nodeBeforeDeletedInterceptors.Any())
            {
                foreach (var interceptor in _nodeBeforeDeletedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, exist, actor);
                }
            }
            var deleted = await _nodeRepository.DeleteAsync(applicationId, nodeId, actor.UserId);
            if (_nodeAfterDeletedInterceptors != null && _nodeAfterDeletedInterceptors.Any())
            {
                foreach (var interceptor in _nodeAfterDeletedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, deleted, actor);
                }
            }
            return deleted;
        }

        public virtual async Task<NodeEntity> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid folderId, Guid actorId)
        {
            return await _nodeRepository.SetRelatedFolder(applicationId, objectType, objectId, folderId, actorId);
        }


        /// <summary>
        /// The ACL is rebuilt from the ancestors of the node's parent (isLoop true) by
        /// FillACLWithAncestor, which changes the caller's node in place.
        /// </summary>
        public async Task UpdateNodeACL(Guid applicationId, NodeEntity node, Guid actorId)
        {
            var ancestors = await _nodeRepository.GetAncestors(applicationId, node.ParentId, isLoop: true);
            node.FillACLWithAncestor(ancestors);

            // The patch entity holds only the application id, node id and new ACL, so the patch
            // has nothing else to write.
            var updateEntity = new NodeEntity
            {
                ApplicationId = applicationId,
                Id = node.Id,
                ACLObject = node.ACLObject
            };

            // Modify info and read-by are left untouched, so an ACL refresh does not look like a
            // user edit. loopUpdateChildrenAcl applies the update to the descendants as well.
            await _nodeRepository.UpdatePatchInfoAsync(
                    applicationId,
                    new[] { updateEntity },
                    loopUpdateChildrenAcl: true,
                    loopUpdateCompletePath: false,
                    loopUpdateChildrenRelatedRoleCodes: false,
                    refreshCache: true,
                    actorId: actorId);
        }

        /// <summary>
        /// With createNewVersion true, each node gets a new version id built from its id plus a
        /// fresh Guid, and CreatedOnDate is cleared. With false, the latest version's id is reused
        /// so that version is overwritten, or a random id is used when the node has none yet. All
        /// versions go to the work-content service in a single SaveAsync call.
        /// </summary>
        protected virtual async Task SaveWorkContent(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewVersion, Guid actorId)
        {
            var update = new List<WorkContentEntity>();
            foreach (var node in nodes)
            {
                var workContent = node.AutoMap<NodeEntity, WorkContentEntity>();
                if (createNewVersion)
                {
                    workContent.Id = GuidUtils.GenerateGuidFromString(node.Id.ToString() + System.Guid.NewGuid().ToString());
                    workContent.CreatedOnDate = null;
                }
                else
                {
                    // The latest version is looked up with the node's own ApplicationId, while the
                    // final save uses the applicationId parameter.
                    var currentContent = await _workContentService.FindLastestByNodeAsync(node.ApplicationId, node.Id);
                    if (currentContent != null)
                    {
                        workContent.Id = currentContent.Id; // update version
                    }
                    else
                    {
                        workContent.Id = Guid.NewGuid();
                    }
                }
                // FkNodeId ties each version back to its node whichever id branch was taken.
                workContent.FkNodeId = node.Id;
                update.Add(workContent);
            }
            await _workContentService.SaveAsync(applicationId, update, actorId);
        }


    }
}
