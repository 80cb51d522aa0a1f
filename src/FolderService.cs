using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Business.Models;
using GALREVAN.FileManagementService.Business.Configs;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.ApiUtils;
using System.Linq;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{

    /// <summary>
    /// Service for folders used to manage folder service logics
    /// </summary>
    public class FolderService : FileMngBaseService, IFolderService
    {
        /// <summary>
        /// A structure for managing virtual folder data
        /// </summary>
        private readonly IFolderRepository _folderRepository;
        /// <summary>
        /// A structure for managing file info data
        /// </summary>
        private readonly IFileRepository _fileRepository;
        /// <summary>
        /// Management of permissions
        /// </summary>
        private readonly IPermissionValidation _permissionValidation;

        /// <summary>
        /// Create an instance of folder service
        /// </summary>
        /// <param name="fileSettings">File configuration</param>
        /// <param name="folderRepository">
        /// A structure for managing virtual folder data
        /// </param>
        /// <param name="fileRepository">
        /// A structure for managing file info data
        /// </param>
        /// <param name="permissionValidation">
        /// Management of permissions
        /// </param>
        public FolderService(FileSettings fileSettings,
                               IFolderRepository folderRepository,
                               IFileRepository fileRepository,
                               IPermissionValidation permissionValidation) : base(fileSettings, folderRepository, permissionValidation)
        {
            _folderRepository = folderRepository;
            _permissionValidation = permissionValidation;
            _fileRepository = fileRepository;
        }

        /// <summary>
        /// Get folders by
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="queryModel">condition for search</param>
        public virtual async Task<Pagination<VirtualFolder>> GetAllAsync(Guid applicationId, FolderQueryModel queryModel)
        {
            return await _folderRepository.GetAllAsync(applicationId, queryModel);
        }
        /// <summary>
        /// Get shared folders
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="roleCodes">List of role codes</param>
        /// <returns>List of shared folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedRolesDescendentsAsync(Guid applicationId, IEnumerable<string> roleCodes)
        {
            var shareByRoles = await _folderRepository.ListFoldersByRelatedRolesAsync(applicationId, roleCodes);
            // The folders shared by role are expanded with their descendants, so a shared parent
            // also yields its subfolders.
            return await GetDescendentsByFoldersAsync(applicationId, shareByRoles);
        }

        /// <summary>
        /// Get descendants of sharing folders by folder's labels
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="labels">Folder labels</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByLabelsDescendentsAsync(Guid applicationId, IEnumerable<string>? labels, RequestUser actor)
        {
            var shareByLabels = await ListFoldersByLabelsAsync(applicationId, labels, actor);
            // Folders matched by label are expanded with their descendants in the same way as
            // folders shared by role.
            return await GetDescendentsByFoldersAsync(applicationId, shareByLabels);
        }

        /// <summary>
        /// Get labels of folders grouped by user
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="user">Current user</param>
        /// <returns>List of labels</returns>
        public virtual async Task<IEnumerable<LabelsObj>> ListLabelsByUserFoldersAsync(Guid applicationId, RequestUser user)
        {
            // Folders without labels are skipped before flattening, and Distinct drops repeated
            // labels that appear on more than one folder.
            return (await ListFoldersByUserAsync(applicationId, user))
                .Where(x => x.LabelsObjs != null).SelectMany(x => x.LabelsObjs).Distinct();
        }

        /// <summary>
        /// Get labels of folders grouped by user for designated type
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="type">Folder type</param>
        /// <param name="user">Current user</param>
        /// <returns>List of labels</returns>
        public virtual async Task<IEnumerable<LabelsObj>> ListLabelsByUserFoldersAsync(Guid applicationId, string? type, RequestUser user)
        {
            // A folder counts only when its type equals the given type exactly; a null type
            // matches only folders whose type is null.
            return (await ListFoldersByUserAsync(applicationId, user))
                .Where(x => x.Type == type && x.LabelsObjs != null).SelectMany(x => x.LabelsObjs).Distinct();
        }

        /// <summary>
        /// Get folders by user
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="type">
        /// The type of folder found
        /// </param>
        /// <param name="actor">A user who is requesting</param> 
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByUserAsync(Guid applicationId, string type, RequestUser actor)
        {
            // The type filter runs in memory over every folder listed for the user.
            return (await ListFoldersByUserAsync(applicationId, actor)).Where(x => x.Type == type);
        }

        /// <summary>
        /// Get descendants of folders owned by
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByOwnerDescendentsAsync(Guid applicationId, RequestUser actor)
        {
            var foldersByOwner = await ListFoldersByOwnerAsync(applicationId, actor);
            // The owner's folders are expanded with their descendants, so the result covers the
            // whole subtree under each owned folder.
            return await GetDescendentsByFoldersAsync(applicationId, foldersByOwner);
        }

        /// <summary>
        /// Get descendants of folders shared for
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersBySharedDescendentsAsync(Guid applicationId, RequestUser actor)
        {
            var foldersBySharedForMe = await ListFoldersBySharedAsync(applicationId, actor);
            // Folders shared with the user are expanded with their descendants, so sharing a
            // folder also yields its subfolders.
            return await GetDescendentsByFoldersAsync(applicationId, foldersBySharedForMe);
        }

        /// <summary>
        /// Get folders owned by or shared as editable for
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListEditableFoldersByMeDescendentsAsync(Guid applicationId, RequestUser actor)
        {
            var foldersByOwner = await ListFoldersByOwnerAsync(applicationId, actor);
            var foldersBySharedForMeEditable = await ListEditableFoldersBySharedAsync(applicationId, actor);
            
            // Owned and editable shared folders are joined with Union, so a folder that is both
            // owned and shared appears once when the two lists hold equal entries, and then
            // expanded with their descendants like the other *Descendents methods.
            return await GetDescendentsByFoldersAsync(applicationId, foldersByOwner.ToList().Union(foldersBySharedForMeEditable.ToList()));
        }

        /// <summary>
        /// Get folders owned by or shared as editable for
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="type">The type of folder found.</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListEditableFoldersByMeDescendentsAsync(Guid applicationId, string type, RequestUser actor)
        {
            var editablesFoldersByMe = await ListEditableFoldersByMeDescendentsAsync(applicationId, actor);
            // The type filter is applied after the union, so both the owned and the shared folders
            // are narrowed to the same type.
            return editablesFoldersByMe.Where(x => x.Type == type);
        }
        /// <summary>
        /// Get folders by the associated ObjectID
        /// </summary>
        /// <param name="applicationId">Application ID</param>
        /// <param name="relatedObjectId">The ID of the object associated with the current folder</param>
        /// <returns>
        /// List of folders
        /// </returns>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId)
        {
            return await _folderRepository.ListFoldersByRelatedObjectId(applicationId, relatedObjectId);
        }

        #region Find by ID
        /// <summary>
        /// Get ancestors of designated folder
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folderId">The ID of the current folder</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> GetAncestors(Guid applicationId, Guid folderId)
        {
            return await _folderRepository.GetAncestors(applicationId, folderId);
        }

        /// <summary>
        /// Get descendants of designated folder
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folderId">The ID of the current folder</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> GetDescendents(Guid applicationId, Guid folderId)
        {
            return await _folderRepository.GetDescendents(applicationId, folderId);
        }

        /// <summary>
        /// Get descendants of designated folder based on folder type
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="type">Current folder's type</param>
        /// <param name="folderId">The ID of the current folder</param>
        /// <returns>List of folders</returns>
        public virtual async Task<IEnumerable<VirtualFolder>> GetDescendents(Guid applicationId, string type, Guid folderId)
        {
            return await _folderRepository.GetDescendents(applicationId, type, folderId);
        }

        /// <summary>
        /// Get folders with its ID
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folderId">The ID of the current folder</param>
        /// <returns>Folders found with ID</returns>
        public virtual async Task<VirtualFolderResponseModel> FindAsync(Guid applicationId, Guid folderId)
        {
            var folderInfo = await _folderRepository.FindAsync(applicationId, folderId);
            
            var folder = AutoMapperUtils.AutoMap<VirtualFolder, VirtualFolderResponseModel>(folderInfo);
            var ancestors = await _folderRepository.GetAncestors(applicationId, folder.Id);
            // This overload takes no user, so ancestors are mapped straight from the repository
            // and no permissions are set.
            folder.Ancestors = AutoMapperUtils.AutoMap<VirtualFolder, SimpleVirtualFolderResponseModel>(ancestors.ToList());

            return folder;
        }

        /// <summary>
        /// Get folders with its ID
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folderId">The ID of the current folder</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>Folders found with ID</returns>
        public virtual async Task<VirtualFolderResponseModel> FindAsync(Guid applicationId, Guid folderId, RequestUser actor)
        {
            var folderInfo = await _folderRepository.FindAsync(applicationId, folderId);

            var folderModel = AutoMapperUtils.AutoMap<VirtualFolder, VirtualFolderResponseModel>(folderInfo);
            var ancestors = await _folderRepository.GetAncestors(applicationId, folderModel.Id);
            
            // Permissions are computed from the raw ancestor entities before the ancestor list is
            // replaced with the user-specific version below.
            _permissionValidation.SetModelPermission(folderModel, actor, ancestors);

            // This overwrites any ancestors copied by the mapper with the list built for the
            // requesting user.
            folderModel.Ancestors = await GetUserNodeAncestorsAsync(applicationId, folderModel.Id, actor);

            return folderModel;
        }

        /// <summary>
        /// Get folders with its ID
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="type">Type of folder to find.</param>
        /// <param name="folderId">The ID of the current folder</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>Folders found with ID</returns>
        public virtual async Task<VirtualFolderResponseModel> FindAsync(Guid applicationId, string type, Guid folderId, RequestUser actor)
        {
            var folderInfo = await _folderRepository.FindAsync(applicationId, type, folderId);

            var folder = AutoMapperUtils.AutoMap<VirtualFolder, VirtualFolderResponseModel>(folderInfo);
            // Ancestors are looked up by the ID of the folder found for the given type.
            var ancestors = await _folderRepository.GetAncestors(applicationId, folder?.Id);
            
            _permissionValidation.SetModelPermission(folder, actor, ancestors);

            folder.Ancestors = await GetUserNodeAncestorsAsync(applicationId, folder.Id, actor);

            return folder;
        }
        #endregion

        #region Save
        /// <summary>
        /// Save a single folder to database
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folderInfo">Input folder information</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>Processing results</returns>
        public virtual async Task<VirtualFolderResponseModel> SaveAsync(Guid applicationId, VirtualFolder folderInfo, RequestUser actor)
        {
            // The folder is filled in before it is saved, so the stored record already holds its
            // node type, inherited access list and relation fields.
            await FillVirtualFolderInfo(applicationId, folderInfo, actor);

            var data = await _folderRepository.SaveAsync(applicationId, folderInfo, actor.UserId);
            VirtualFolderResponseModel folderModel = AutoMapperUtils.AutoMap<VirtualFolder, VirtualFolderResponseModel>(data);

            // Ancestors are read after the save, so the permission calculation sees the folder at
            // its stored position in the tree.
            var ancestors = await _folderRepository.GetAncestors(applicationId, folderModel.Id);

            // Permissions are set on the response model from the actor and the ancestor chain, so
            // the caller gets the rights of the requesting user and not only the stored access
            // list.
            _permissionValidation.SetModelPermission(folderModel, actor, ancestors);

            // The ancestor list placed on the response is built for this user, separately from the
            // raw ancestor chain used for permissions.
            folderModel.Ancestors = await GetUserNodeAncestorsAsync(applicationId, folderModel.Id, actor);

            return folderModel;
        }

        /// <summary>
        /// Save many of folders to the database
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folders">Input folders information</param>
        /// <param name="actor">A user who is requesting</param>
        /// <returns>Processing results</returns>
        public virtual async Task<IEnumerable<VirtualFolderResponseModel>> SaveAsync(Guid applicationId, IEnumerable<VirtualFolder> folders, RequestUser actor)
        {
            // All folders are filled before the single repository save, so every folder in the
            // batch gets inherited rights from ancestors that already exist in storage; a folder
            // in the same batch is not yet stored when its children are filled.
            await FillVirtualFolderInfo(applicationId, folders, actor);
           
            var data = await _folderRepository.SaveAsync(applicationId, folders, actor.UserId);
            var folderModels = AutoMapperUtils.AutoMap<VirtualFolder, VirtualFolderResponseModel>(data.ToList());

            // Each saved folder needs its own ancestor lookup and permission calculation, so this
            // loop makes several repository calls per folder.
            foreach (var folderModel in folderModels)
            {
                var ancestors = await _folderRepository.GetAncestors(applicationId, folderModel.Id);

                _permissionValidation.SetModelPermission(folderModel, actor, ancestors);

                folderModel.Ancestors = await GetUserNodeAncestorsAsync(applicationId, folderModel.Id, actor);
            }

            return folderModels;
        }

        /// <summary>
        /// Modify a part of folder information
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folderId">ID of the modified folder</param>
        /// <param name="folderInfo">
        /// VirtualFolder structure contains data updated for folders and is just fields that need to be updated and have a value
        /// </param>
        /// <param name="actor">A user who is requesting</param> 
        /// <returns>Processing results</returns>
        public virtual async Task<VirtualFolderResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid folderId, VirtualFolder folderInfo, RequestUser actor)
        {
            // The patch only applies fields that have a value in the given folder, and the result
            // is mapped without ancestors or permissions.
            return AutoMapperUtils.AutoMap<VirtualFolder, VirtualFolderResponseModel>(await _folderRepository.UpdatePatchInfoAsync(applicationId, folderId, folderInfo, actor.UserId));
        }
        #endregion

        /// <summary>
        /// Delete folders by ID aggregation
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="folderId">ID of the folder to be deleted</param>
        /// <param name="actorId">The user performing the action</param>
        /// <returns>
        /// The deleted folder
        /// </returns>
        public virtual async Task<VirtualFolder> DeleteAsync(Guid applicationId, Guid folderId, Guid actorId)
        {
            var descendants = await GetDescendents(applicationId, folderId);
            // The descendant query can return the folder itself, so only entries with a different
            // ID count as children; deleting is refused as soon as one real subfolder exists.
            if (descendants.Any(x => x.Id != folderId))
            {
                throw new InvalidOperationException("FolderContainsChildren");
            }
            // A page size of 1 is enough, because the check only needs to know whether at least
            // one file sits directly under this folder, not how many.
            var files = await _fileRepository.GetAllAsync(applicationId, new FileQueryModel { PageSize = 1, ParentId = folderId });
            // Both the total count and the returned page are checked, so a file still blocks the
            // delete if only one of the two reports it.
            if (files.TotalRecords != 0 || files.Content.Any())
            {
                throw new InvalidOperationException("FolderContainsChildren");
            }

            // The delete runs only after both checks pass, so a folder is removed only when it has
            // no subfolders and no files.
            return await _folderRepository.DeleteAsync(applicationId, folderId, actorId);
        }

        /// <summary>
        /// Delete folders by ID aggregation
        /// </summary>
        /// <param name="applicationId">ID of the current application</param>
        /// <param name="type">
        /// Type of folder to find. If this argument is empty, look in all types
        /// </param>
        /// <param name="folderId">ID of the folder to be deleted</param>
        /// <param name="actorId">The user performing the action</param>
        /// <returns>
        /// The deleted folder
        /// </returns>
        public virtual async Task<VirtualFolder> DeleteAsync(Guid applicationId, string type, Guid folderId, Guid actorId)
        {
            var descendants = await GetDescendents(applicationId, type, folderId);
            // The descendant search here is limited to the given type, so only subfolders of that
            // type block this delete; the folder's own entry is still excluded by ID.
            if (descendants.Any(x => x.Id != folderId))
            {
                throw new InvalidOperationException("FolderContainsChildren");
            }
            // The file check ignores the type argument, so any file directly under the folder
            // blocks the delete.
            var files = await _fileRepository.GetAllAsync(applicationId, new FileQueryModel { PageSize = 1, ParentId = folderId });
            if (files.TotalRecords != 0 || files.Content.Any())
            {
                throw new InvalidOperationException("FolderContainsChildren");
            }

            return await _folderRepository.DeleteAsync(applicationId, folderId, actorId);
        }

        /// <summary>
        /// Save folder associated with the object
        /// </summary>
        /// <param name="applicationId">Application ID</param>
        /// <param name="objectType">Type of this object</param>
        /// <param name="objectId">ID of this object</param>
        /// <param name="folderId">ID of the folder associated with the current object</param>
        /// <param name="actorId">The user performing the action</param>
        public virtual async Task<VirtualFolder> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid folderId, Guid actorId)
        {
            // The object type and ID are passed through to the repository, which stores the link
            // between the object and the folder.
            return await _folderRepository.SetRelatedFolder(applicationId, objectType, objectId, folderId, actorId);
        }

        #region Protected methods

        /// <summary>
        /// Perform basic data calculation for folder list
        /// </summary>
        /// <param name="applicationId">Application ID</param>
        /// <param name="folders">List of directories to be computed</param>
        /// <param name="actor">A user who is requesting</param>
        protected virtual async Task FillVirtualFolderInfo(Guid applicationId, IEnumerable<VirtualFolder> folders, RequestUser actor)
        {
            foreach (var folder in folders)
            {
                await FillVirtualFolderInfo(applicationId, folder, actor);
            }
        }

        /// <summary>
        /// Perform basic data calculation for one folder
        /// </summary>
        /// <param name="applicationId">Application ID</param>
        /// <param name="folder">Folder to be calculated</param>
        /// <param name="actor">A user who is requesting</param>
        protected virtual async Task FillVirtualFolderInfo(Guid applicationId, VirtualFolder folder, RequestUser actor)
        {
            // Every node saved through this service is marked as a folder, whatever node type the
            // caller sent.
            folder.NodeTypeObj = NodeTypeEnum.FOLDER;
            // Ancestors are looked up from the parent, not the folder itself, so that a new folder
            // with no ID yet can still inherit access rights from the parent chain.
            var ancestors = await _folderRepository.GetAncestors(applicationId, folder.ParentId);
            // Access rights are filled from the ancestors before the relation and parent fields,
            // so the folder carries the inherited access list when the repository saves it.
            folder.FillACLWithAncestor(ancestors);
            folder.FillRelationInfo();
            folder.FillParentIdIfNecessary();
        }

        #endregion
    }
}
