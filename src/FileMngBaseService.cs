/*
 * Works out which virtual folders a user can reach within one application and turns folder and
 * file entities into response nodes that carry permissions and ancestors. ListFoldersByUserAsync
 * is the core: it merges folders linked to the user's roles, folders the user owns and folders
 * shared through ACL entries, then adds each one's descendants. GetUserNodeAncestorsAsync trims a
 * node's ancestor chain to that reachable set, and both conversion methods call it after the
 * permission flags are set. The three injected dependencies are assigned once in the constructor
 * and only read afterwards.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.DB.Repository;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Business.Models;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileService.StorageProviders.Business;
using GALREVAN.FileManagementService.Business.Configs;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.Framework.Common.ACL;

namespace GALREVAN.FileManagementService.Business
{
    public class FileMngBaseService
    {
        private readonly FileSettings _fileSettings;
        private readonly IFolderRepository _folderRepository;

        /// <summary>
        /// Used in two ways: to set permission flags on each converted node, and to decide which
        /// folders count as editable.
        /// </summary>
        private readonly IPermissionValidation _permissionValidation;

        public FileMngBaseService(FileSettings fileSettings, IFolderRepository folderRepository, IPermissionValidation permissionValidation)
        {
            _folderRepository = folderRepository;
            _permissionValidation = permissionValidation;
            _fileSettings = fileSettings;
        }

        /// <summary>
        /// Get folders which is create by actor
        /// </summary>
        /// <param name="actor"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByOwnerAsync(Guid applicationId, RequestUser actor)
        {
            return await _folderRepository.ListFoldersByOwnerAsync(applicationId, actor.UserId);
        }

        /// <summary>
        /// Get folders which are related actor
        /// </summary>
        /// <param name="actor"></param>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByUserAsync(Guid applicationId, RequestUser actor)
        {
            // Each repository result is turned into a list before the union, so the combined set
            // is built in memory.
            IEnumerable<VirtualFolder> relatedFolders = await _folderRepository.ListFoldersByRelatedRolesAsync(applicationId,actor.ListRoles);

            IEnumerable<VirtualFolder> ownerFolders = await _folderRepository.ListFoldersByOwnerAsync(applicationId, actor.UserId);

            IEnumerable<VirtualFolder> sharedFolders = await this.ListFoldersBySharedAsync(applicationId, actor);

            // Union already drops duplicates under VirtualFolder's default equality, so a folder
            // that is both owned and shared appears once.
            IEnumerable<VirtualFolder> res = relatedFolders.ToList().Union(ownerFolders.ToList()).Union(sharedFolders.ToList()).Distinct();

            if (res.Any())
            {
                // The loop walks the set as it was when the loop began. Reassigning res below does
                // not add the new descendants to the walk, so only the directly reached folders
                // are expanded.
                foreach(VirtualFolder x in res)
                {
                    IEnumerable<VirtualFolder> descendentFolders = await _folderRepository.GetDescendents(applicationId, x.Id);
                    // res stays a lazy Union chain over in-memory lists, so the caller enumerates
                    // the merged result.
                    res = res.Union(descendentFolders);
                }
            }

            return res;
        }

        /// <summary>
        /// Get ancestor of node base on user's access folder
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        protected virtual async Task<List<SimpleVirtualFolderResponseModel>> GetUserNodeAncestorsAsync(Guid applicationId, Guid? nodeId, RequestUser actor)
        {
            if (!nodeId.HasValue)
            {
                // With no node id there is no ancestor chain, and callers get null rather than an
                // empty list.
                return null;
            }

            IEnumerable<VirtualFolder> userFolders = await this.ListFoldersByUserAsync(applicationId, actor);

            IEnumerable<Guid> userFoldersId = userFolders.Select(x => x.Id);

            IEnumerable<VirtualFolder> ancestors = await _folderRepository.GetAncestors(applicationId, nodeId.Value);

            if (ancestors == null)
            {
                // A null from the repository is passed on as null and is not filtered.
                return null;
            }

            // Only ancestors the user can reach are kept, in the order the repository gave them.
            // For example, with ancestors A/B/C where only B and C are reachable, just B and C are
            // mapped.
            return ancestors.Where(x => userFoldersId.Contains(x.Id)).ToList().AutoMap<VirtualFolder, SimpleVirtualFolderResponseModel>();
        }

        /// <summary>
        /// List folder by lables
        /// </summary>
        /// <param name="actor"></param>
        /// <param name="labels"></param>
        /// <returns></returns>
        protected virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByLabelsAsync(Guid applicationId, IEnumerable<string> labels, RequestUser actor)
        {
            IEnumerable<VirtualFolder> allFolders = await ListFoldersByUserAsync(applicationId, actor);

            // Matching is by substring. A folder qualifies if any requested label occurs inside
            // the ObjectId, ObjectCode or ObjectName of any of its label objects, so the label
            // "fin" matches a code of "finance". Folders with no labels are skipped.
            IEnumerable<VirtualFolder> labelsFolders = allFolders.Where(x => x.LabelsObjs != null && labels.Any(y => x.LabelsObjs.Any(z => z.ObjectId.Contains(y) || z.ObjectCode.Contains(y) || z.ObjectName.Contains(y))));

            return labelsFolders.Distinct();
        }

        /// <summary>
        /// Loads every folder in the application and filters in memory against the actor's
        /// identity.
        /// </summary>
        protected virtual async Task<IEnumerable<VirtualFolder>> ListFoldersBySharedAsync(Guid applicationId, RequestUser actor)
        {
            string userId = actor.UserId.ToString();
            string username = actor.UserName.ToString();
            List<string> userRoles = actor.ListRoles;


            var folders = await _folderRepository.ListAllAsync(applicationId);
            // An ACL item grants access in four cases: a User entry whose ObjectId equals the user
            // id string, a User entry whose ObjectCode equals the username, or a Role entry whose
            // ObjectId or ObjectCode is one of the actor's roles. Null items and null fields are
            // skipped before any comparison.
            var res = folders.Where(entity => entity.ACLObject != null && entity.ACLObject.ACLItems != null &&
                                             entity.ACLObject.ACLItems.Where(x => x != null).Any(x => 
                                             (x.ObjectType == ObjectType.User && x.ObjectId != null && x.ObjectId == userId) ||
                                             (x.ObjectType == ObjectType.User && x.ObjectCode != null && x.ObjectCode == username) ||
                                             (x.ObjectType == ObjectType.Role && userRoles != null && x.ObjectId != null && userRoles.Contains(x.ObjectId)) ||
                                             (x.ObjectType == ObjectType.Role && userRoles != null && x.ObjectCode != null && userRoles.Contains(x.ObjectCode))));
            return res.Distinct();
        }

        protected virtual async Task<IEnumerable<VirtualFolder>> ListEditableFoldersBySharedAsync(Guid applicationId, RequestUser actor)
        {
            string userId = actor.UserId.ToString();
            string username = actor.UserName.ToString();
            List<string> userRoles = actor.ListRoles;

            var folders = await _folderRepository.ListAllAsync(applicationId);
            // An actor with change-owner permission gets every folder in the application, with no
            // per-folder check.
            if (_permissionValidation.HasChangeOwnerPermission(actor))
            {
                return folders;
            }

            // Otherwise each folder is kept only if the permission validator allows this actor to
            // modify it.
            var res = folders.Where(entity => _permissionValidation.AllowToModify(entity, actor));

            return res.Distinct();
        }

        /// <summary>
        /// Get all children nodes based on a node.
        /// </summary>
        /// <param name="folders"></param>
        /// <returns></returns>
        protected virtual async Task<IEnumerable<VirtualFolder>> GetDescendentsByFoldersAsync(Guid applicationId, IEnumerable<VirtualFolder> folders)
        {
            // Starts empty, so an empty input list yields an empty result.
            IEnumerable<VirtualFolder> res = new List<VirtualFolder>();
            if (folders.Any())
            {
                foreach (VirtualFolder item in folders)
                {
                    var folderDescendents = await _folderRepository.GetDescendents(applicationId, item.Id);
                    // The folders passed in are not themselves added; only their descendants are
                    // collected, and overlapping subtrees are merged by the union.
                    res = res.Union(folderDescendents.ToList());
                }
            }

            return res.Distinct();
        }

        #region Convert entity to model
        protected async Task<NodeBaseResponseModel> ConvertFolderToNodeBase(Guid applicationId, VirtualFolder folder, RequestUser actor)
        {
            NodeBaseResponseModel node = folder.AutoMap<VirtualFolder, NodeBaseResponseModel>();

            // A mapped type of None is treated as a folder.
            if (node.NodeTypeObj == NodeTypeEnum.None)
            {
                node.NodeTypeObj = NodeTypeEnum.Folder;
            }

            // Permissions are worked out from the parent's ancestor chain, so flags that the
            // validator derives from the tree come from above this node.
            IEnumerable<VirtualFolder> ancestors = await _folderRepository.GetAncestors(applicationId, node.ParentId);
            _permissionValidation.SetModelPermission(node, actor, ancestors);

            // Ancestors is trimmed to folders the actor can reach, or is null when the repository
            // returns no chain.
            node.Ancestors = await GetUserNodeAncestorsAsync(applicationId, node.Id, actor);

            return node;
        }

        protected async Task<NodeBaseResponseModel> ConvertFileToNodeBase(Guid applicationId, FileEntity file, RequestUser actor)
        {
            NodeBaseResponseModel node = file.AutoMap<FileEntity, NodeBaseResponseModel>();

            if (node.NodeTypeObj == NodeTypeEnum.None)
            {
                // A mapped type of None is treated as a managed file.
                node.NodeTypeObj = NodeTypeEnum.ManagedFile;
            }

            IEnumerable<VirtualFolder> ancestors = await _folderRepository.GetAncestors(applicationId, node.ParentId);
            _permissionValidation.SetModelPermission(node, actor, ancestors);

            node.Ancestors = await GetUserNodeAncestorsAsync(applicationId, node.Id, actor);

            if (node.FileMetadataObject != null)
            {
                var fileMetadata = node.FileMetadataObject;
                // A stored AbsoluteUri is kept as it is. Only when it is missing and a FilePath
                // exists is a URL built from the file settings.
                if (string.IsNullOrEmpty(fileMetadata.AbsoluteUri) && !string.IsNullOrEmpty(fileMetadata.FilePath))
                {
                    fileMetadata.AbsoluteUri = FileStorageUtils.GetAbsoluteFileUrl(_fileSettings, fileMetadata.FilePath);
                }
            }

            return node;
        }

        #endregion
    }
}
