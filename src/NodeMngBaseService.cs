/*
 * Lists, counts, converts and creates nodes (folders and files) in a per-application tree, with
 * visibility narrowed to the request user. Most list methods set flags on a NodeQueryModel and
 * pass it to GetNodesByUserAsync. That method adds the actor's roles and user id unless the actor
 * is a super user, then queries the node repository. The ConvertToNodeResponseModel overloads and
 * ConvertFileToNodeBase map entities to NodeFullResponseModel and fill permissions from the
 * application's permission validator over the stored ancestors. On request they also add visible
 * ancestors, visible descendants, a children flag and file metadata. CreateTypedNodeIfNeeded,
 * CreateUserNodeIfNeeded and FillNodeInfo build root nodes and prepare new nodes: id, parent,
 * complete path and an ACL taken from the parent.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Metadata.Common.Validators;
using GALREVAN.FileService.StorageProviders.Business;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Net.Http;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Business.Utils;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// Holds no state besides the four injected dependencies, so every call works only from its
/// arguments and the repositories.
/// </summary>
public class NodeMngBaseService
{
    /// <summary>
    /// Read only in ConvertFileToNodeBase, to turn a stored file path into an absolute URL.
    /// </summary>
    private readonly FileSettings _fileSettings;
    /// <summary>
    /// Serves every node query, count, ancestor and descendant lookup, and the batch saves of
    /// created root nodes.
    /// </summary>
    private readonly INodeRepository _nodeRepository;
    /// <summary>
    /// Read only when a file node's metadata is requested in the single-node
    /// ConvertToNodeResponseModel.
    /// </summary>
    private readonly IFileRepository _fileRepository;
    /// <summary>
    /// Returns a validator per application, looked up by the application id as a string.
    /// </summary>
    private readonly IPermissionValidatorResolver _permissionValidatorResolver;

    public NodeMngBaseService(FileSettings fileSettings, INodeRepository nodeRepository, IFileRepository fileRepository, IPermissionValidatorResolver permissionValidatorResolver)
    {
        _nodeRepository = nodeRepository;
        _permissionValidatorResolver = permissionValidatorResolver;
        _fileSettings = fileSettings;
        _fileRepository = fileRepository;
    }

    /// <summary>
    /// Goes straight to the repository with the actor's user id and applies no role or permission
    /// filter; actor must not be null.
    /// </summary>
    public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(Guid applicationId, RequestUser actor)
    {
        return await _nodeRepository.ListFoldersByOwnerAsync(applicationId, actor.UserId);
    }
    /// <summary>
    /// Delegates to the obsolete four-argument overload with includeFile false, so the query
    /// carries that overload's PageSize of 20.
    /// </summary>
    public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByUserAsync(Guid applicationId, RequestUser actor, IEnumerable<Guid>? nodeIds)
    {
        return await ListNodesByUserAsync(applicationId, actor, nodeIds, false);
    }


    /// <summary>
    /// Overwrites IncludeFile, IncludeEmptyACL and GetRecursive on the caller's filterObject, so
    /// the same instance comes back changed. A null nodeIds leaves any ListId already on the filter
    /// in place. Only the page content is returned; the paging totals are dropped.
    /// </summary>
    public virtual async Task<IEnumerable<NodeEntity>> ListNodesByUserAsync(Guid applicationId, RequestUser actor, IEnumerable<Guid>? nodeIds, bool includeFile, NodeQueryModel filterObject)
    {
        filterObject.IncludeFile = includeFile;
        filterObject.IncludeEmptyACL = false;
        filterObject.GetRecursive = true;

        if (nodeIds != null)
        {
            filterObject.ListId = nodeIds.ToList();
        }

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }

    [Obsolete("Ham nay khong toi uu hieu suat. Hay su dung ham ListNodesByUserAsync va them tham so NodeQueryModel.")]
    public virtual async Task<IEnumerable<NodeEntity>> ListNodesByUserAsync(Guid applicationId, RequestUser actor, IEnumerable<Guid>? nodeIds, bool includeFile)
    {
        // Builds a fresh filter instead of taking one, with PageSize fixed at 20 for the
        // repository query.
        var filterObject = new NodeQueryModel()
        {
            IncludeFile = includeFile,
            IncludeEmptyACL = false,
            PageSize = 20,
            GetRecursive = true
        };

        if (nodeIds != null)
        {
            filterObject.ListId = nodeIds.ToList();
        }

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }

    /// <summary>
    /// Applies no user filtering of its own; visibility rules come only from what the caller put in
    /// queryModel.
    /// </summary>
    public virtual async Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel queryModel)
    {
        return await _nodeRepository.GetAllAsync(applicationId, queryModel);
    }
    public virtual async Task<Pagination<NodeEntity>> GetNodesByUserAsync(Guid applicationId, RequestUser actor, NodeQueryModel filterObject)
    {

        // A null actor or a super user leaves Roles and Users as the caller set them, so the query
        // is not narrowed to any user. For anyone else both lists are replaced, not merged, with
        // the actor's roles and a single entry holding the user id as a string.
        if (actor != null && !actor.IsSuperUser)
        {
            filterObject.Roles = actor.ListRoles;

            filterObject.Users = new List<string>() { actor.UserId.ToString() };
        }

        return await GetAllAsync(applicationId, filterObject);

    }
    /// <summary>
    /// Unlike GetNodesByUserAsync, it always fills Roles and Users, even for super users. It reads
    /// actor directly, so a null actor throws NullReferenceException. A null parentId is passed
    /// through unchanged.
    /// </summary>
    public virtual async Task<int> CountNodeByUserAsync(Guid applicationId, Guid? parentId, RequestUser actor, bool includeFile)
    {
        var filterObject = new NodeQueryModel()
        {
            IncludeFile = includeFile,
            ParentId = parentId,
            Roles = actor.ListRoles,
            Users = new List<string>() { actor.UserId.ToString() }
        };


        return await _nodeRepository.GetCountAsync(applicationId, filterObject);

    }

    protected virtual async Task<IEnumerable<NodeEntity>> GetUserNodeAncestorsAsync(Guid applicationId, IEnumerable<NodeEntity> ancestors, RequestUser actor)
    {
        // Returns null rather than an empty list. ConvertToNodeResponseModel calls ToList on the
        // result when getAncestor is set, so that path needs a non-null actor.
        if (actor == null)
            return null;

        if (actor != null && actor.IsSuperUser)
            return ancestors;

        // Other actors keep only the ancestors the validator allows them to view. ToList runs the
        // check once per ancestor instead of on every later enumeration.
        var permissionValidator = await _permissionValidatorResolver.GetPermissionValidator(applicationId.ToString());
        return ancestors.Where(x => permissionValidator.AllowToView(x, actor, null)).ToList();
    }
    protected virtual async Task<List<NodeEntity>> GetUserNodeDescendantsAsync(Guid applicationId, Guid? nodeId, RequestUser actor)
    {
        // Null is returned both for a missing nodeId and for a node without descendants, never an
        // empty list.
        if (!nodeId.HasValue)
            return null;

        var descendants = await _nodeRepository.GetDescendants(applicationId, nodeId.Value);
        if (descendants == null || !descendants.Any())
            return null;

        // Narrowing goes through ListNodesByUserAsync, so it follows the same role, user and ACL
        // rules as other user listings.
        var descendantIds = descendants.Select(x => x.Id);
        // Descendants are narrowed to folders the actor may see, all of them on one page.
        // Descendant files are dropped because includeFile is false.
        var folders = await ListNodesByUserAsync(applicationId, actor, descendantIds, false, new NodeQueryModel { PageSize = descendantIds.Count() });
        // The visible ids only select from the repository's descendants, so the repository's order
        // and entity instances are kept. Contains walks this sequence once per descendant.
        var userFolderIds = folders.Select(x => x.Id);

        return descendants.Where(x => userFolderIds.Contains(x.Id)).ToList();
    }

    /// <summary>
    /// Sets only the manage-only, recursive and non-empty-ACL flags on the caller's filter;
    /// IncludeFile keeps whatever the caller set.
    /// </summary>
    protected virtual async Task<IEnumerable<NodeEntity>> ListFoldersByManagerAsync(Guid applicationId, NodeQueryModel filterObject, RequestUser actor)
    {
        filterObject.IncludeEmptyACL = false;
        filterObject.IncludeManageOnly = true;
        filterObject.GetRecursive = true;

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }

    [Obsolete("Ham nay khong toi uu hieu suat. Hay su dung ham ListFoldersByManagerAsync va them tham so NodeQueryModel.")]
    protected virtual async Task<IEnumerable<NodeEntity>> ListFoldersByManagerAsync(Guid applicationId, RequestUser actor)
    {
        // Same flags as the overload above on a new filter, with PageSize 20.
        var filterObject = new NodeQueryModel()
        {
            IncludeEmptyACL = false,
            IncludeManageOnly = true,
            GetRecursive = true,
            PageSize = 20
        };

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }

    /// <summary>
    /// Starts from ListFoldersByUserAsync, which uses the obsolete page size of 20, and filters
    /// that page in memory. A folder is kept when any of its label objects has an ObjectId,
    /// ObjectCode or ObjectName containing any given label as a case-sensitive substring. For
    /// example, label "fin" matches code "finance". An empty labels list keeps nothing. Distinct
    /// uses NodeEntity's own equality.
    /// </summary>
    protected virtual async Task<IEnumerable<NodeEntity>> ListFoldersByLabelsByActorAsync(Guid applicationId, IEnumerable<string> labels, RequestUser actor)
    {
        var folders = await ListFoldersByUserAsync(applicationId, actor, null);
        var res = folders.Where(x =>
        {
            return x.LabelsObjs != null && labels.Any(y => x.LabelsObjs.Any(z => z.ObjectId.Contains(y) || z.ObjectCode.Contains(y) || z.ObjectName.Contains(y)));
        });
        return res.Distinct();
    }

    protected virtual async Task<IEnumerable<NodeEntity>> ListNodesBySharedAsync(Guid applicationId, NodeQueryModel filterObject, RequestUser actor, bool listFolderOnly = true)
    {
        // listFolderOnly true means IncludeFile false; unlike the manager and editable listings,
        // it leaves IncludeEmptyACL and GetRecursive as the caller set them.
        filterObject.IncludeFile = !listFolderOnly;

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }
    
    [Obsolete("Ham nay khong toi uu hieu suat. Hay su dung ham ListNodesBySharedAsync va them tham so NodeQueryModel.")]
    protected virtual async Task<IEnumerable<NodeEntity>> ListNodesBySharedAsync(Guid applicationId, RequestUser actor, bool listFolderOnly = true)
    {
        // Obsolete form with PageSize 20 on a fresh filter.
        var filterObject = new NodeQueryModel()
        {
            IncludeFile = !listFolderOnly,
            PageSize = 20
        };

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }

    protected virtual async Task<IEnumerable<NodeEntity>> ListEditableFoldersBySharedAsync(Guid applicationId, NodeQueryModel filterObject, RequestUser actor)
    {
        // Narrows to editable nodes, recursively, excluding nodes with an empty ACL; IncludeFile
        // is left unchanged.
        filterObject.IncludeEmptyACL = false;
        filterObject.IncludeEditableOnly = true;
        filterObject.GetRecursive = true;

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }

    [Obsolete("Ham nay khong toi uu hieu suat. Hay su dung ham ListEditableFoldersBySharedAsync va them tham so NodeQueryModel.")]
    protected virtual async Task<IEnumerable<NodeEntity>> ListEditableFoldersBySharedAsync(Guid applicationId, RequestUser actor)
    {
        // Sets no PageSize, so this query uses the default page size of a new NodeQueryModel.
        var filterObject = new NodeQueryModel()
        {
            IncludeEmptyACL = false,
            IncludeEditableOnly = true,
            GetRecursive = true
        };

        var res = await GetNodesByUserAsync(applicationId, actor, filterObject);

        return res.Content;
    }

    /// <summary>
    /// Calls the repository once per folder, one after another, and merges the results with Union,
    /// which drops duplicates. An empty input gives an empty list, not null. The input folders are
    /// in the result only if the repository returns them among the descendants.
    /// </summary>
    protected virtual async Task<IEnumerable<NodeEntity>> GetDescendantsByFoldersAsync(Guid applicationId, IEnumerable<NodeEntity> folders)
    {
        IEnumerable<NodeEntity> res = new List<NodeEntity>();
        if (folders.Any())
        {
            foreach (var item in folders)
            {
                var descendants = await _nodeRepository.GetDescendants(applicationId, item.Id);
                if (descendants != null && descendants.Any())
                {
                    res = res.Union(descendants.ToList());
                }
            }
        }

        return res.Distinct();
    }

    /// <summary>
    /// Copies the paging counters unchanged and converts each node in turn, so the response page
    /// keeps the source totals. getFileDetail keeps its default of false.
    /// </summary>
    protected async Task<Pagination<NodeFullResponseModel>> ConvertToNodeResponseModel(Guid applicationId, Pagination<NodeEntity> nodePage, RequestUser actor, bool getAncestor, bool getDescendants, bool checkChildren)
    {
        var res = new Pagination<NodeFullResponseModel>()
        {
            CurrentPage = nodePage.CurrentPage,
            PageSize = nodePage.PageSize,
            NumberOfRecords = nodePage.NumberOfRecords,
            TotalPages = nodePage.TotalPages,
            TotalRecords = nodePage.TotalRecords
        };
        var nodes = new List<NodeFullResponseModel>();

        foreach (var item in nodePage.Content)
        {
            var itemDto = await ConvertToNodeResponseModel(applicationId, item, actor, getAncestor, getDescendants, checkChildren);
            nodes.Add(itemDto);
        }

        res.Content = nodes;

        return res;
    }
    protected async Task<NodeFullResponseModel> ConvertToNodeResponseModel(Guid applicationId, NodeEntity nodeEntity, RequestUser actor, bool getAncestor = false, bool getDescendants = false, bool checkChildren = false, bool getFileDetail = false)
    {
        var res = AutoMapperUtils.AutoMap<NodeEntity, NodeFullResponseModel>(nodeEntity);

        // Nodes stored with type NONE are reported as folders.
        if (res.NodeTypeObj == NodeTypeEnum.NONE)
        {
            res.NodeTypeObj = NodeTypeEnum.FOLDER;
        }

        // Ancestors are loaded even when getAncestor is false, because the permission fill below
        // needs them.
        var ancestors = await _nodeRepository.GetAncestors(applicationId, res.Id);

        //Fill Permission
        var permissionValidator = await _permissionValidatorResolver.GetPermissionValidator(applicationId.ToString());
        // Permissions are computed from every stored ancestor, not just the ones the actor may
        // see.
        permissionValidator.SetModelPermission(res, actor, ancestors);

        if (getAncestor)
        {
            // Both the Ancestors list and the complete path are built from the visible ancestors
            // only, so hidden ancestors do not appear in either.
            var userAncestors = await GetUserNodeAncestorsAsync(applicationId, ancestors, actor);

            res.Ancestors = AutoMapperUtils.AutoMap<NodeEntity, SimpleNodeBaseResponseModel>(userAncestors.ToList());
            res.FillCompletePathByAncestors(userAncestors);
        }

        if (getDescendants)
        {
            // This can be null when the node has no descendants or none are visible, and that
            // value is passed as is to AutoMap.
            var userDescendants = await GetUserNodeDescendantsAsync(applicationId, res.Id, actor);
            res.Descendants = AutoMapperUtils.AutoMap<NodeEntity, SimpleNodeBaseResponseModel>(userDescendants);
        }

        if (checkChildren)
        {
            // Counts only child folders visible to the actor, because includeFile is false, so a
            // folder holding only files reports HasChildren false.
            var childrenCount = await CountNodeByUserAsync(applicationId, nodeEntity.Id, actor, false);
            res.HasChildren = childrenCount > 0;
        }

        if (getFileDetail && nodeEntity.NodeTypeObj == NodeTypeEnum.FILE)
        {
            // A file node whose RelatedFileId is set reads that file; otherwise the node's own id
            // is used as the file id. A missing file leaves FileMetadataObject as mapped.
            var fileEntity = await _fileRepository.FindAsync(applicationId, nodeEntity.RelatedFileId ?? nodeEntity.Id);
            if (fileEntity != null)
            {
                res.FileMetadataObject = fileEntity.FileMetadataObject;
            }
        }

        return res;
    }

    /// <summary>
    /// Converts one node at a time with no descendants and no file detail; an empty list gives an
    /// empty result.
    /// </summary>
    protected async Task<List<NodeFullResponseModel>> ConvertToNodeResponseModel(Guid applicationId, List<NodeEntity> nodesEntity, RequestUser actor, bool getAncestor = false, bool checkChildren = false)
    {
        var res = new List<NodeFullResponseModel>();

        foreach (var item in nodesEntity)
        {
            res.Add(await ConvertToNodeResponseModel(applicationId, item, actor, getAncestor, checkChildren: checkChildren));
        }

        return res;
    }

    protected async Task<NodeFullResponseModel> ConvertFileToNodeBase(Guid applicationId, FileEntity file, RequestUser actor, bool getAncestor, bool checkChildren)
    {
        var res = AutoMapperUtils.AutoMap<FileEntity, NodeFullResponseModel>(file);

        // For files, NONE defaults to FILE instead of FOLDER.
        if (res.NodeTypeObj == NodeTypeEnum.NONE)
        {
            res.NodeTypeObj = NodeTypeEnum.FILE;
        }

        // Ancestors are looked up in the node repository by the file's id, so permissions depend
        // on a node with that id existing in the tree.
        var ancestors = await _nodeRepository.GetAncestors(applicationId, res.Id);

        // Fill Permission
        var permissionValidator = await _permissionValidatorResolver.GetPermissionValidator(applicationId.ToString());
        permissionValidator.SetModelPermission(res, actor, ancestors);

        if (getAncestor)
        {
            var userAncestors = await GetUserNodeAncestorsAsync(applicationId, ancestors, actor);
            res.Ancestors = AutoMapperUtils.AutoMap<NodeEntity, SimpleNodeBaseResponseModel>(userAncestors.ToList());
        }

        if (checkChildren)
        {
            var childrenCount = await CountNodeByUserAsync(applicationId, res.Id, actor, false);
            res.HasChildren = childrenCount > 0;
        }

        if (res.FileMetadataObject != null)
        {
            // get absolute url
            var metadata = res.FileMetadataObject;
            // AbsoluteUri is filled only when it is empty and a FilePath exists; a stored URI is
            // never replaced.
            if (String.IsNullOrEmpty(metadata.AbsoluteUri))
            {
                if (!String.IsNullOrEmpty(metadata.FilePath))
                {
                    metadata.AbsoluteUri = FileStorageUtils.GetAbsoluteFileUrl(_fileSettings, metadata.FilePath);
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Chuẩn hóa lại metadata object để đảm bảo key chính duy nhất
    /// </summary>
    /// <param name="nodes"></param>
    protected virtual void ValidateMetadataOfNodes(IEnumerable<NodeEntity> nodes)
    {
        // Nodes are changed in place; a null metadata object is skipped and left null.
        foreach (var node in nodes)
        {
            if (node.MetadataContentObj != null)
            {
                node.MetadataContentObj = MetaFieldValidator.DistrictMetaFields(node.MetadataContentObj);
            }
            if (node.MetadataObj != null)
            {
                node.MetadataObj = MetaFieldValidator.DistrictMetaFields(node.MetadataObj);
            }
        }
    }

    protected virtual async Task HandleFillAclWithAncestor(Guid applicationId, NodeEntity node)
    {
        // A node without a parent, or whose parent is not found in the repository, leaves the
        // method with its ACL untouched.
        if (!node.ParentId.HasValue)
            return;

        var parentNode = await _nodeRepository.FindAsync(applicationId, node.ParentId.Value);
        if (parentNode == null) return;

        // Inheritance is tried first. The fallback below creates an empty ACL only if the node
        // still has none, or has one without items.
        if (node.ACLObject == null)
            node.FillACLWithAncestor(new[] { parentNode });

        // Tạo mới khi chưa có ACLObject
        if (node.ACLObject == null || node.ACLObject.ACLItems == null)
        {
            node.ACLObject = new ACLObject()
            {
                ObjectId = node.Id.ToString(),
                ACLItems = new()
            };
        }

        // Để đảm bảo owner node cha luôn luôn có quyền trên thư mục con
        if (parentNode.OwnerId != node.OwnerId)
        {
            // The parent owner gets AccessType.All on the child. When both nodes share an owner,
            // no entry is added.
            node.ACLObject.ACLItems.Add(new(parentNode.OwnerId.ToString(), parentNode.OwnerId.ToString(), ObjectType.User, AccessType.All));
        }

        // Runs after the parent owner's entry is added, so that entry is included in what
        // DistinctAclItems processes.
        node.DistinctAclItems();

        if (parentNode.RelatedRoleCodeObjects != null)
        {
            // The parent's role codes are copied only when the node has none of its own.
            node.RelatedRoleCodeObjects ??= parentNode.RelatedRoleCodeObjects;
        }
    }

    public virtual async Task<Guid?> CreateTypedNodeIfNeeded(Guid applicationId, string type)
    {
        // An empty type or "folder-map" gets no typed parent, and null is returned.
        if (String.IsNullOrEmpty(type) || type.Equals("folder-map")) return null;

        List<NodeEntity> defaultNodes = new List<NodeEntity>();

        // bat buoc phai ton tai 'ROOT' tai node 'TYPE-{app.id}-typeroot'
        var typeRootNodeId = GuidUtils.GenerateGuidFromString($"TYPE-{applicationId}-typeroot");
        var typeRootNode = await _nodeRepository.FindAsync(applicationId, typeRootNodeId);
        // The shared type-root node is built before the early return below. Whenever a save
        // happens, it is saved too, even if it already exists.
        var defaultNode = NodeUtils.CreateDefaultNode(applicationId, typeRootNodeId);
        defaultNode.OwnerId = UserConstants.AdministratorId;
        defaultNode.Name = defaultNode.Code = "type-root";
        defaultNode.Type = "root-map";
        defaultNode.Description = $"This is root node for type '{type}'.";
        defaultNode.CompleteCode = defaultNode.Code;
        defaultNode.CompletePath = $"{typeRootNodeId}";
        defaultNode.CompleteName = defaultNode.Name;

        defaultNodes.Add(defaultNode);

        var typeNodeId = GuidUtils.GenerateGuidFromString($"TYPE-{applicationId}-{type}");
        var typeNode = await _nodeRepository.FindAsync(applicationId, typeNodeId);
        // Returns early only when both the type root and this type's node exist. If either is
        // missing, both are written in one batch.
        if (typeNode != null && typeRootNode != null) return typeNodeId;

        var typeNodeRoot = NodeUtils.CreateDefaultNode(applicationId, typeNodeId);
        typeNodeRoot.ParentId = typeRootNodeId;
        typeNodeRoot.OwnerId = UserConstants.AdministratorId;
        // For type "invoice" this gives name and code "type-invoice", CompleteCode
        // "type-root/type-invoice", and CompletePath "{typeRootNodeId}/{typeNodeId}".
        typeNodeRoot.Name = typeNodeRoot.Code = $"type-{type}";
        typeNodeRoot.Type = "typeroot-map";

        typeNodeRoot.Description = $"This is root node for type '{type}'.";
        typeNodeRoot.CompleteCode = $"{defaultNode.Code}/{typeNodeRoot.Code}";
        typeNodeRoot.CompletePath = $"{typeRootNodeId}/{typeNodeId}";
        typeNodeRoot.CompleteName = $"{defaultNode.Name}/{typeNodeRoot.Name}";

        defaultNodes.Add(typeNodeRoot);

        // If the type root is only in this batch and not yet stored, the parent lookup finds
        // nothing, and the type node keeps its ACL as created.
        await HandleFillAclWithAncestor(applicationId, typeNodeRoot);
        // One batch save, run as the administrator, with the recursive ACL, path and role-code
        // flags and a cache refresh.
        await _nodeRepository.UpdatePatchInfoAsync(applicationId, defaultNodes, loopUpdateChildrenAcl: true, loopUpdateCompletePath: true, loopUpdateChildrenRelatedRoleCodes: true, refreshCache: true, UserConstants.AdministratorId);

        return typeNodeId;
    }

    public virtual async Task<Guid> CreateUserNodeIfNeeded(Guid applicationId, RequestUser actor)
    {
        List<NodeEntity> defaultNodes = new List<NodeEntity>();

        // bat buoc phai ton tai 'users' tai node 'users-{app.id}'
        var usersRootNodeId = GuidUtils.GenerateGuidFromString("USERS" + "-" + applicationId.ToString());
        // Unlike CreateTypedNodeIfNeeded, only nodes that are missing are added to the batch, so
        // existing root or user nodes are not saved again.
        var usersRootNode = await _nodeRepository.FindAsync(applicationId, usersRootNodeId, true);
        if (usersRootNode == null)
        {
            usersRootNode = NodeUtils.CreateDefaultNode(applicationId, usersRootNodeId);
            usersRootNode.OwnerId = UserConstants.AdministratorId;
            usersRootNode.Name = usersRootNode.Code = $"Users";
            usersRootNode.Type = "userroot-map";
            usersRootNode.Description = $"This is root user node.";
            usersRootNode.CompleteCode = usersRootNode.Code;
            usersRootNode.CompletePath = $"{usersRootNodeId}";
            usersRootNode.CompleteName = usersRootNode.Name;

            defaultNodes.Add(usersRootNode);
        }
        var userNodeId = NodeUtils.GenerateUsersRootNodeId(applicationId, actor.UserId);
        var userNode = await _nodeRepository.FindAsync(applicationId, userNodeId, true);
        if (userNode == null)
        {
            userNode = NodeUtils.CreateDefaultNode(applicationId, userNodeId);
            userNode.ParentId = usersRootNodeId;
            // The user's folder is owned by the administrator and starts with an empty ACL list.
            // The user is not added to it here.
            userNode.OwnerId = UserConstants.AdministratorId;
            userNode.Name = userNode.Code = $"{actor.UserName}";
            userNode.Type = "userfolder-map";
            userNode.ACLObject = new ACLObject()
            {
                ACLItems = []
            };
            // A blank avatar is stored as an empty string, not null.
            userNode.ImageUrl = String.IsNullOrWhiteSpace(actor.Avatar) ? String.Empty : actor.Avatar;
            userNode.Description = $"This is node which is used for user {actor.UserName}.";
            // When the users root already existed, its loaded Code and Name are used to build the
            // child's complete code and name.
            userNode.CompleteCode = $"{usersRootNode.Code}/{userNode.Code}";
            userNode.CompletePath = $"{usersRootNodeId}/{userNodeId}";
            userNode.CompleteName = $"{usersRootNode.Name}/{userNode.Name}";

            defaultNodes.Add(userNode);
        }

        if (defaultNodes != null && defaultNodes.Any())
            await _nodeRepository.UpdatePatchInfoAsync(applicationId, defaultNodes, loopUpdateChildrenAcl: true, loopUpdateCompletePath: true, loopUpdateChildrenRelatedRoleCodes: true, refreshCache: true, UserConstants.AdministratorId);

        // The id is returned whether the node was just created or already existed.
        return userNodeId;
    }

    protected virtual async Task FillNodeInfo(Guid applicationId, IEnumerable<NodeEntity> nodes, RequestUser actor)
    {
        foreach (var node in nodes)
        {
            // Nodes are filled one after another, each doing its own repository lookups.
            await FillNodeInfo(applicationId, node, actor);
        }
    }
    protected virtual async Task FillNodeInfo(Guid applicationId, NodeEntity node, RequestUser actor)
    {
        // ApplicationId and Id are set before any lookup, because the ACL fallback later uses
        // node.Id as the ACL object id.
        NodeBaseExtensions.FillRelationInfo(node);
        node.ApplicationId = applicationId;
        if (node.Id == Guid.Empty)
        {
            node.Id = Guid.NewGuid();
        }

        // A typed parent is sought only for nodes with no parent and a non-blank type. A
        // "folder-map" type gets null back and stays without a parent.
        if (!node.ParentId.HasValue && !String.IsNullOrWhiteSpace(node.Type))
        {
            var parentId = await this.CreateTypedNodeIfNeeded(applicationId, node.Type);
            if (parentId.HasValue) node.ParentId = parentId;
        }
        if (node.ParentId.HasValue)
        {
            // Both the type parent just created and a parent given by the caller are loaded here
            // to build the complete path. The result may be null if the parent is not found.
            var parentInfo = await _nodeRepository.FindAsync(applicationId, node.ParentId.Value);
            node.FillCompletePathInfo(parentInfo);
        }

        // Runs last so the parent is already settled; it looks the parent up again and inherits
        // the ACL and role codes from it.
        await HandleFillAclWithAncestor(applicationId, node);
    }
}
