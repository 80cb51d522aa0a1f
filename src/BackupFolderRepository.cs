/*
 * Stores and queries an application's virtual folders by mixing stored procedures, run on the
 * Entity Framework context's own connection, with LINQ queries and change tracking on the same
 * context. Creates and updates first call a procedure, then finish in UpdateInfoAsync, which
 * reloads the row and overwrites its descriptive fields before saving. SaveAsync picks create or
 * update by looking the folder up. GetAllAsync builds a filtered, paged query that the list
 * helpers reuse with a large page size. Delete, ancestor and descendant results come back from
 * procedures as data readers. Each query or procedure is scoped by the application id passed in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.Business.Models;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Services;


namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Repository whose procedure calls and LINQ queries all go through one injected data context,
    /// so both kinds of access share its connection and change tracker.
    /// </summary>
    public class BackupFolderRepository : IFolderRepository
    {
        /// <summary>
        /// Provides both the tracked VirtualFolders set and the raw connection used to build
        /// procedure commands.
        /// </summary>
        private readonly FileMngDataContext _dataContext;
        private readonly ICacheService _cacheService;

        public BackupFolderRepository(FileMngDataContext dataContext,
            ICacheService cacheService)
        {
            this._dataContext = dataContext;
            this._cacheService = cacheService;
        }

        #region VirtualFolder Entity 

        /// <summary>
        /// Save the folder: if exist folder then update, else create new folder
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="folder"></param>
        /// <returns></returns>
        public virtual async Task<VirtualFolder> SaveAsync(Guid applicationId, VirtualFolder folder, Guid actorId)
        {
            // Stays null when the folder has no id yet, which sends the call down the create path.
            VirtualFolder folderInfo = null;
            // A generated id is not passed to the procedure; CreateAsync replaces it with the id
            // the procedure returns.
            if (folder.Id == Guid.Empty)
            {
                folder.Id = Guid.NewGuid();
            }
            else
            {
                // FindAsync does not filter on IsDeleted, so a soft-deleted folder with this id is
                // still found and is updated, not recreated.
                folderInfo = await this.FindAsync(applicationId, folder.Id);
            }

            // Overrides whatever application the caller put on the folder, so both paths work
            // within the application passed in.
            folder.ApplicationId = applicationId;

            // A non-empty id that matches no row also falls through to CreateAsync, where the
            // procedure assigns a different id.
            if (folderInfo != null)
            {
                return await this.UpdateAsync(applicationId, folder.Id, folder, actorId);
            }
            else
            {
                return await this.CreateAsync(applicationId, folder, actorId);
            }
        }


        /// <summary>
        /// Add a new VirtualFolder entity
        /// </summary>
        /// <param name="folderInfo"></param>
        /// <returns></returns>
        public virtual async Task<VirtualFolder> CreateAsync(Guid applicationId, VirtualFolder folderInfo, Guid actorId)
        {
            // The command uses the context's connection so the procedure and the later Entity
            // Framework save in UpdateInfoAsync hit the same database session.
            using (var command = this._dataContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = $"VirtualFolderAdd";
                command.CommandType = CommandType.StoredProcedure;
                // The folder's own Id is not sent; the procedure produces the new id and returns
                // it as the scalar result.
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@ParentId", folderInfo.ParentId));
                command.Parameters.Add(new SqlParameter("@Name", folderInfo.Name));
                command.Parameters.Add(new SqlParameter("@Description", folderInfo.Description));
                command.Parameters.Add(new SqlParameter("@ImageUrl", folderInfo.ImageUrl));

                command.Parameters.Add(new SqlParameter("@SortOrder", folderInfo.SortOrder));
                command.Parameters.Add(new SqlParameter("@MappedId", folderInfo.MappedId));
                command.Parameters.Add(new SqlParameter("@MappedPath", folderInfo.MappedPath));
                command.Parameters.Add(new SqlParameter("@MetadataJson", folderInfo.MetadataJson));
                command.Parameters.Add(new SqlParameter("@NodeType", folderInfo.NodeType));

                command.Parameters.Add(new SqlParameter("@ACL", folderInfo.ACL));
                command.Parameters.Add(new SqlParameter("@OwnerId", folderInfo.OwnerId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));

                // Opened through the context so Entity Framework knows the connection is open; it
                // then stays open for later work on the same context until the context closes it.
                await this._dataContext.Database.OpenConnectionAsync();

                // ExecuteScalarAsync yields the first column of the first row, and null when the
                // procedure returns no rows, which is turned into an ArgumentException.
                var result = await command.ExecuteScalarAsync();
                if (result == null)
                {
                    throw new ArgumentException("Cannot add new folder.");
                }

                // A returned DBNull value would fail this Guid cast with an InvalidCastException,
                // not the ArgumentException above.
                folderInfo.Id = (Guid)result;
            }

            // Fields that the procedure takes no parameter for, such as Status, FolderPath,
            // ObjectId and the Related* links, are written only by this second step.
            folderInfo = await this.UpdateInfoAsync(applicationId, folderInfo.Id, folderInfo);

            return folderInfo;
        }

        /// <summary>
        /// Update the VirtualFolder entity
        /// </summary>
        /// <param name="folderInfo"></param>
        /// <returns></returns>
        public virtual async Task<VirtualFolder> UpdateAsync(Guid applicationId, Guid folderId, VirtualFolder folderInfo, Guid actorId)
        {
            // folderId, not folderInfo.Id, selects the row for both the procedure and the
            // follow-up save; SaveAsync passes the same value for both.
            using (var command = this._dataContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = $"VirtualFolderUpdate";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                command.Parameters.Add(new SqlParameter("@ParentId", folderInfo.ParentId));
                command.Parameters.Add(new SqlParameter("@Name", folderInfo.Name));
                command.Parameters.Add(new SqlParameter("@Description", folderInfo.Description));
                command.Parameters.Add(new SqlParameter("@ImageUrl", folderInfo.ImageUrl));

                command.Parameters.Add(new SqlParameter("@SortOrder", folderInfo.SortOrder));
                command.Parameters.Add(new SqlParameter("@MappedId", folderInfo.MappedId));
                command.Parameters.Add(new SqlParameter("@MappedPath", folderInfo.MappedPath));
                command.Parameters.Add(new SqlParameter("@MetadataJson", folderInfo.MetadataJson));
                command.Parameters.Add(new SqlParameter("@NodeType", folderInfo.NodeType));

                command.Parameters.Add(new SqlParameter("@ACL", folderInfo.ACL));
                command.Parameters.Add(new SqlParameter("@OwnerId", folderInfo.OwnerId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));

                await this._dataContext.Database.OpenConnectionAsync();

                // Only a null scalar is treated as failure; the scalar value itself is not used.
                var result = await command.ExecuteScalarAsync();
                if (result == null)
                {
                    throw new ArgumentException("Cannot update folder.");
                }
            }

            // Runs after the procedure, so any columns the procedure changed are reloaded before
            // the listed fields are overwritten from folderInfo.
            folderInfo = await this.UpdateInfoAsync(applicationId, folderId, folderInfo);

            return folderInfo;
        }


        /// <summary>
        /// Delete the VirtualFolder entity
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public virtual async Task<VirtualFolder> DeleteAsync(Guid applicationId, Guid folderId, Guid actorId)
        {
            // Soft or hard deletion is up to the procedure; the method only returns whatever
            // folder row it reports.
            using (var command = this._dataContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = $"VirtualFolderDelete";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));

                await this._dataContext.Database.OpenConnectionAsync();

                using DbDataReader result = await command.ExecuteReaderAsync();
                if (result == null)
                    throw new ArgumentException("Cannot delete folder.");

                // When the procedure returns no rows, the caller gets this blank folder with Id
                // equal to Guid.Empty instead of null.
                VirtualFolder folder = new VirtualFolder();
                // If several rows come back, each overwrites the previous one, so the last row
                // wins.
                while (await result.ReadAsync())
                {
                    folder = this.ConvertReaderToEntity(result);
                }

                // Returning inside the using blocks disposes the reader and then the command after
                // the folder has been built.
                return folder;
            }
        }

        /// <summary>
        /// Get all VirtualFolder entities
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        public virtual async Task<Pagination<VirtualFolder>> GetAllAsync(Guid applicationId, FolderQueryModel queryModel)
        {
            // Writes the defaults back into the caller's model: 20 items per page, starting at
            // page 1.
            queryModel.PageSize = queryModel.PageSize ?? 20;
            queryModel.CurrentPage = queryModel.CurrentPage ?? 1;

            // Soft-deleted folders are always excluded here, unlike FindAsync. Each filter below
            // is added with another Where, so they combine with AND.
            var query = this._dataContext.VirtualFolders.Where(q => q.ApplicationId == applicationId && q.IsDeleted == false);


            // Name matching is a substring match, with case handling left to the database
            // collation.
            if (!string.IsNullOrEmpty(queryModel.Name))
            {
                query = query.Where(x => x.Name.Contains(queryModel.Name));
            }

            // Roles are joined with OR, so a folder matches if its RelatedRoleCode contains any
            // one role, compared in lower case. With Roles {"Admin", "Clerk"} the filter is code
            // contains "admin" OR code contains "clerk".
            if (queryModel.Roles != null && queryModel.Roles.Count > 0)
            {
                var predicate = PredicateBuilder.New<VirtualFolder>(null);
                foreach (var role in queryModel.Roles)
                {
                    // Each iteration's lambda captures its own role variable, so every role ends
                    // up in the final predicate.
                    predicate = predicate.Or(x => x.RelatedRoleCode.ToLower().Contains(role.ToLower()));
                }
                query = query.Where(predicate);
            }

            // A null ParentId applies no parent filter at all, so folders at every level are
            // returned.
            if (queryModel.ParentId != null)
            {
                // Guid.Empty is the marker for root folders, those whose ParentId is null.
                if (queryModel.ParentId == Guid.Empty)
                {
                    query = query.Where(x => x.ParentId == null);
                }
                else
                if (queryModel.ParentId != null)
                {
                    // Any other value returns only the direct children of that parent.
                    query = query.Where(x => x.ParentId.Equals(queryModel.ParentId.Value));
                }
            }

            // Seeded with False so that OR-ing terms gives "any term matches". With terms {"tax",
            // "2020"}, a folder whose name or description contains either one is kept,
            // case-insensitively.
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Count > 0)
            {
                var predicate = PredicateBuilder.False<VirtualFolder>();
                foreach (var text in queryModel.ListTextSearch)
                {
                    predicate = predicate.Or(s => s.Name.ToLower().Contains(text.ToLower()) ||
                    s.Description.ToLower().Contains(text.ToLower()));
                }

                query = query.Where(predicate);

            }

            // A single search string checked against both Name and Description; it combines with
            // ListTextSearch by AND when both are given.
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                query = query.Where(s => s.Name.ToLower().Contains(queryModel.FullTextSearch.ToLower()) ||
                s.Description.ToLower().Contains(queryModel.FullTextSearch.ToLower()));
            }

            // Copied into a local so the query captures a plain Guid value.
            if (queryModel.RelatedObjectId != null)
            {
                var objectId = queryModel.RelatedObjectId.Value;

                // A folder matches when any of its eleven link columns, ObjectId or one of the
                // Related* ids, equals the given id.
                query = query.Where(x =>
                x.ObjectId.Equals(objectId) ||
                x.RelatedBaseCategory.Equals(objectId) ||
                x.RelatedFondId.Equals(objectId) ||
                x.RelatedArchiveTypeId.Equals(objectId) ||
                x.RelatedRecordCollectionId.Equals(objectId) ||
                x.RelatedRecordId.Equals(objectId) ||
                x.RelatedProjectId.Equals(objectId) ||
                x.RelatedTaskId.Equals(objectId) ||
                x.RelatedRespartnerId.Equals(objectId) ||
                x.RelatedObject1.Equals(objectId) ||
                x.RelatedObject2.Equals(objectId)
                );
            }

            // Passed as the default sort to GetPagedAsync, which decides how this value is
            // applied.
            var defaultSortOptions = "c_left";


            // Paging and sorting run in GetPagedAsync; .Value is safe here because both were
            // defaulted above.
            var pagination = await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, defaultSortOptions);

            return pagination;
        }

        public virtual async Task<IEnumerable<VirtualFolder>> ListByParentAsync(Guid applicationId, Guid? parentId)
        {
            var query = new FolderQueryModel();
            // A null parent becomes Guid.Empty, which GetAllAsync reads as "root folders only".
            query.ParentId = parentId ?? Guid.Empty;
            // Returns a single page of at most 9999 children; CurrentPage is left null and so
            // defaults to page 1.
            query.PageSize = 9999;

            var pagination = await this.GetAllAsync(applicationId, query);

            return pagination.Content.ToList();
        }

        /// <summary>
        /// The ancestor list is entirely produced by the VirtualFolderListAncestors procedure,
        /// including its order. Disposing the command does not dispose the reader, so it is
        /// disposed on its own.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetAncestors(Guid applicationId, Guid folderId)
        {
            using (var command = this._dataContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = $"VirtualFolderListAncestors";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                await this._dataContext.Database.OpenConnectionAsync();

                using var reader = await command.ExecuteReaderAsync();
                var result = reader.MapToList<VirtualFolder>();

                return result;
            }
        }

        /// <summary>
        /// Same pattern as GetAncestors. The procedure decides which rows are descendants and in
        /// what order, and MapToList maps each row to a folder.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetDescendents(Guid applicationId, Guid folderId)
        {
            using (var command = this._dataContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = $"VirtualFolderListDescendents";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                await this._dataContext.Database.OpenConnectionAsync();

                using var reader = await command.ExecuteReaderAsync();
                var result = reader.MapToList<VirtualFolder>();

                return result;
            }
        }

        /// <summary>
        /// Returns null when there is no match, and includes soft-deleted rows. The result is the
        /// entity the context tracks, so later changes to it are saved by SaveChangesAsync.
        /// </summary>
        public virtual async Task<VirtualFolder> FindAsync(Guid applicationId, Guid folderId)
        {
            return await this._dataContext.VirtualFolders
                .Where(x => x.ApplicationId == applicationId && x.Id == folderId)
                .FirstOrDefaultAsync();
        }

        public virtual async Task<VirtualFolder> UpdatePatchInfoAsync(Guid applicationId,
            Guid folderId,
            VirtualFolder folderInfo,
            Guid actorId)
        {
            // Unlike UpdateInfoAsync, a missing folder raises NotFoundException("FolderNotFound")
            // before anything is written.
            var folderUpdated = await this.FindAsync(applicationId, folderId);
            if (folderUpdated == null)
            {
                throw new NotFoundException("FolderNotFound");
            }
            // Each field below is copied only when the patch supplies it. Strings must be
            // non-blank and Guids non-null, so a patch can set values but cannot clear a field.
            // For example, Name = "  " leaves the stored name unchanged.
            if (!string.IsNullOrWhiteSpace(folderInfo.Name))
            {
                folderUpdated.Name = folderInfo.Name;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.Description))
            {
                folderUpdated.Description = folderInfo.Description;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.FolderPath))
            {
                folderUpdated.FolderPath = folderInfo.FolderPath;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.ImageUrl))
            {
                folderUpdated.ImageUrl = folderInfo.ImageUrl;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.MappedId))
            {
                folderUpdated.MappedId = folderInfo.MappedId;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.MappedPath))
            {
                folderUpdated.MappedPath = folderInfo.MappedPath;
            }
            // Because only null is skipped, a patch can move a folder but never make it a root
            // folder again.
            if (folderInfo.ParentId != null)
            {
                folderUpdated.ParentId = folderInfo.ParentId;
            }

            if (!string.IsNullOrWhiteSpace(folderInfo.MetaContentType))
            {
                folderUpdated.MetaContentType = folderInfo.MetaContentType;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.MetadataJson))
            {
                folderUpdated.MetadataJson = folderInfo.MetadataJson;
            }
            if (folderInfo.OwnerId != null)
            {
                folderUpdated.OwnerId = folderInfo.OwnerId;
            }
            if (folderInfo.RelatedBaseCategory != null)
            {
                folderUpdated.RelatedBaseCategory = folderInfo.RelatedBaseCategory;
            }
            if (folderInfo.RelatedFondId != null)
            {
                folderUpdated.RelatedFondId = folderInfo.RelatedFondId;
            }
            if (folderInfo.RelatedArchiveTypeId != null)
            {
                folderUpdated.RelatedArchiveTypeId = folderInfo.RelatedArchiveTypeId;
            }
            if (folderInfo.RelatedRecordCollectionId != null)
            {
                folderUpdated.RelatedRecordCollectionId = folderInfo.RelatedRecordCollectionId;
            }
            if (folderInfo.RelatedRecordId != null)
            {
                folderUpdated.RelatedRecordId = folderInfo.RelatedRecordId;
            }
            if (folderInfo.RelatedProjectId != null)
            {
                folderUpdated.RelatedProjectId = folderInfo.RelatedProjectId;
            }
            if (folderInfo.RelatedTaskId != null)
            {
                folderUpdated.RelatedTaskId = folderInfo.RelatedTaskId;
            }
            if (folderInfo.RelatedRespartnerId != null)
            {
                folderUpdated.RelatedRespartnerId = folderInfo.RelatedRespartnerId;
            }
            if (folderInfo.RelatedObject1 != null)
            {
                folderUpdated.RelatedObject1 = folderInfo.RelatedObject1;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.RelatedObject1Type))
            {
                folderUpdated.RelatedObject1Type = folderInfo.RelatedObject1Type;
            }
            if (folderInfo.RelatedObject2 != null)
            {
                folderUpdated.RelatedObject2 = folderInfo.RelatedObject2;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.RelatedObject2Type))
            {
                folderUpdated.RelatedObject2Type = folderInfo.RelatedObject2Type;
            }


            if (folderInfo.ObjectId != null)
            {
                folderUpdated.ObjectId = folderInfo.ObjectId;
            }
            if (!string.IsNullOrWhiteSpace(folderInfo.ObjectType))
            {
                folderUpdated.ObjectType = folderInfo.ObjectType;
            }

            if (!string.IsNullOrWhiteSpace(folderInfo.ACL))
            {
                folderUpdated.ACL = folderInfo.ACL;
            }

            // Only this method stamps the modification time and user; the procedure-based create
            // and update paths leave these to the procedures.
            folderUpdated.LastModifiedOnDate = DateTime.Now;
            folderUpdated.LastModifiedByUserId = actorId;

            // Update marks every property as modified, so the whole row is written, including
            // fields the patch did not touch.
            this._dataContext.VirtualFolders.Update(folderUpdated);

            await this._dataContext.SaveChangesAsync();

            return folderUpdated;
        }

        /// <summary>
        /// Update the stored information of the folder
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="folderId"></param>
        /// <param name="folder"></param>
        /// <returns></returns>
        protected virtual async Task<VirtualFolder> UpdateInfoAsync(Guid applicationId, Guid folderId, VirtualFolder folder)
        {
            // This overwrites each listed field with the input value, including nulls. It expects
            // the row to exist already, because it is called only after a stored procedure has
            // created or updated the row; a copy tracked by an earlier FindAsync is reloaded, so
            // the columns the procedure wrote are not saved back with their old values.
            var folderUpdated = await this.FindAsync(applicationId, folderId);
            await this._dataContext.Entry(folderUpdated).ReloadAsync();

            folderUpdated.ApplicationId = applicationId;
            // Every save through this method sets the node type to VIRTUAL_FOLDER, whatever the
            // input carried. SortOrder is not copied, so it keeps the value the reload read.
            folderUpdated.NodeTypeObj = GALREVAN.FileManagementService.Entities.Enums.NodeTypeEnum.VIRTUAL_FOLDER;
            folderUpdated.Status = folder.Status;
            folderUpdated.Name = folder.Name;
            folderUpdated.Description = folder.Description;
            folderUpdated.FolderPath = folder.FolderPath;
            folderUpdated.ImageUrl = folder.ImageUrl;
            folderUpdated.MappedId = folder.MappedId;
            folderUpdated.MappedPath = folder.MappedPath;
            folderUpdated.ObjectId = folder.ObjectId;
            folderUpdated.ObjectType = folder.ObjectType;
            folderUpdated.ParentId = folder.ParentId;
            folderUpdated.MetaContentType = folder.MetaContentType;
            folderUpdated.MetadataJson = folder.MetadataJson;
            folderUpdated.OwnerId = folder.OwnerId;
            // Copied like the other fields, so an input folder with IsDeleted or IsPublish set is
            // saved that way after the procedure has run.
            folderUpdated.IsDeleted = folder.IsDeleted;
            folderUpdated.IsPublish = folder.IsPublish;

            folderUpdated.RelatedBaseCategory = folder.RelatedBaseCategory;
            folderUpdated.RelatedFondId = folder.RelatedFondId;
            folderUpdated.RelatedArchiveTypeId = folder.RelatedArchiveTypeId;
            folderUpdated.RelatedRecordCollectionId = folder.RelatedRecordCollectionId;
            folderUpdated.RelatedRecordId = folder.RelatedRecordId;
            folderUpdated.RelatedProjectId = folder.RelatedProjectId;
            folderUpdated.RelatedTaskId = folder.RelatedTaskId;
            folderUpdated.RelatedRespartnerId = folder.RelatedRespartnerId;
            folderUpdated.RelatedObject1 = folder.RelatedObject1;
            folderUpdated.RelatedObject1Type = folder.RelatedObject1Type;
            folderUpdated.RelatedObject2 = folder.RelatedObject2;
            folderUpdated.RelatedObject2Type = folder.RelatedObject2Type;

            folderUpdated.ACL = folder.ACL;

            // The row the procedure created or updated is now saved with every field listed above.
            // Nulls in the input overwrite stored values, unlike UpdatePatchInfoAsync.
            this._dataContext.VirtualFolders.Update(folderUpdated);

            await this._dataContext.SaveChangesAsync();

            return folderUpdated;
        }

        public Task<IEnumerable<VirtualFolder>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<VirtualFolder> folders, Guid actorId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads a folder from the current reader row. Only Id, ParentId, Name, Description,
        /// ImageUrl, SortOrder, MappedId, MappedPath, FolderPath, MetadataJson and ACL are filled;
        /// every other property keeps its default.
        /// </summary>
        private VirtualFolder ConvertReaderToEntity(DbDataReader reader)
        {
            VirtualFolder folder = new VirtualFolder();

            // Column names come from property names, so renaming one of these properties also
            // changes the column the reader looks up.
            folder.Id = reader.SafeGetGuid(GetPropertyName(() => folder.Id));
            folder.ParentId = reader.SafeGetGuid(GetPropertyName(() => folder.ParentId));
            folder.Name = reader.SafeGetString(GetPropertyName(() => folder.Name));
            folder.Description = reader.SafeGetString(GetPropertyName(() => folder.Description));
            folder.ImageUrl = reader.SafeGetString(GetPropertyName(() => folder.ImageUrl));
            folder.SortOrder = reader.SafeGetInt(GetPropertyName(() => folder.SortOrder));
            folder.MappedId = reader.SafeGetString(GetPropertyName(() => folder.MappedId));
            folder.MappedPath = reader.SafeGetString(GetPropertyName(() => folder.MappedPath));
            folder.FolderPath = reader.SafeGetString(GetPropertyName(() => folder.FolderPath));
            folder.MetadataJson = reader.SafeGetString(GetPropertyName(() => folder.MetadataJson));

            folder.ACL = reader.SafeGetString(GetPropertyName(() => folder.ACL));

            return folder;
        }

        /// <summary>
        /// Returns the name of the member a lambda reads: for () =&gt; folder.SortOrder it returns
        /// "SortOrder". T is inferred as the property's own type, so no conversion node wraps the
        /// member access.
        /// </summary>
        private string GetPropertyName<T>(Expression<Func<T>> propertyLambda)
        {
            // Check parameters
            var memberExpression = propertyLambda.Body as MemberExpression;
            // Any other lambda body, such as a method call or a constant, raises an
            // ArgumentException.
            if (memberExpression == null)
            {
                throw new ArgumentException("You must pass a lambda of the form: '() => Class.Property' or '() => object.Property'");
            }

            return memberExpression.Member.Name;
        }

        public async Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId)
        {
            var query = new FolderQueryModel();
            // ParentId stays null, so folders at every level linked to the object are matched, up
            // to 9999 on page 1.
            query.RelatedObjectId = relatedObjectId;
            query.PageSize = 9999;

            var pagination = await this.GetAllAsync(applicationId, query);

            return pagination.Content.ToList();
        }

        /// <summary>
        /// The procedure decides which link column objectType selects; this method only checks that
        /// some row changed and then rereads the folder.
        /// </summary>
        public async Task<VirtualFolder> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid folderId, Guid actorId)
        {
            using (var command = this._dataContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = $"VirtualFolderSetRelatedObject";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@ObjectType", objectType));
                command.Parameters.Add(new SqlParameter("@ObjectId", objectId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));

                await this._dataContext.Database.OpenConnectionAsync();

                // Returns the rows-affected count that SQL Server reports. Zero, or -1 when the
                // procedure reports no counts, raises an ArgumentException.
                var result = await command.ExecuteNonQueryAsync();
                if (result <= 0)
                {
                    throw new ArgumentException("Cannot update folder.");
                }
            }

            // This is a tracking query, so if the context already tracks this folder it returns
            // that instance without overwriting values already in memory.
            return await this.FindAsync(applicationId, folderId);
        }

        public Task<IEnumerable<VirtualFolder>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> folderIds)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<VirtualFolder>> ListAllAsync(Guid applicationId)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<VirtualFolder>> ListFoldersByOwnerAsync(Guid applicationId, Guid ownerId)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<VirtualFolder>> ListFoldersBySharedAsync(Guid applicationId, Guid actorId)
        {
            throw new NotSupportedException();
        }

        #endregion

    }
}
