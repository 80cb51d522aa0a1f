/*
 * Stores and queries virtual folders per application through an Entity Framework context, serving
 * every read from one cached list of that application's non-deleted folders. All lookups,
 * including the FindAsync calls made inside the write methods, filter that in-memory list. Each
 * write ends with SaveChangesAsync followed by InvalidCache, so the next read reloads the list
 * from the database. Full saves and patch updates both load the stored row, copy fields onto it
 * and call Update. When a folder is inserted or given a new parent, they enqueue a Hangfire job
 * that runs ReorderFolders. Ancestor and descendant queries compare the c_left and c_right
 * interval values, and filtered paging uses the predicate compiled by BuildQuery.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Extensions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business.BusinessEntityOperations;
using GALREVAN.FileManagementService.Business.Models;
using GALREVAN.Framework.Services;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.FileManagementService.DB;
using Microsoft.Data.SqlClient;
using System.Data;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Utils;
using GALREVAN.Framework.Common.ACL;
using GALREVAN.FileManagementService.Entities.Enums;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Hangfire;


namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Each instance works on one FileMngDataContext. Entities that one call passes to Update stay
    /// in that context's change tracker, and a later SaveChangesAsync on the same instance writes
    /// them too.
    /// </summary>
    public class SqlFolderRepository : IFolderRepository
    {
        /// <summary>
        /// Combined by BuildAllCacheKey into "Sfolder-All-" followed by the application id, so each
        /// application has exactly one cache entry.
        /// </summary>
        private const string CachePrefix = "Sfolder-";
        private readonly FileMngDataContext _dbContext;
        private readonly ICacheService _cacheService;

        public SqlFolderRepository(FileMngDataContext dataContext, ICacheService cacheService)
        {
            _dbContext = dataContext; _cacheService = cacheService;
        }

        /// <summary>
        /// Inserts folders whose id is empty or unknown and fully overwrites folders that already
        /// exist. It returns the entities that were added or updated, in input order. Fields of an
        /// existing folder that are not copied below, such as the creation stamps, keep their
        /// stored values.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> SaveAsync(Guid applicationId, IEnumerable<VirtualFolder> folders, Guid? actorId)
        {
            // Set when any folder is inserted or moves to a different parent. A single reorder job
            // then covers the whole batch.
            var reorder = false;
            var updated = new List<VirtualFolder>();
            foreach (var folder in folders)
            {
                VirtualFolder oldInfo = null;
                // A caller-supplied id that matches no stored, non-deleted folder skips this
                // branch and FindAsync. It then falls to the insert branch below, keeping that id
                // as the new row's key.
                if (folder.Id == Guid.Empty)
                {
                    folder.Id = Guid.NewGuid();
                }
                else
                {
                    // FindAsync reads from the cached AsNoTracking list, so oldInfo is not tracked by
                    // the context. Update below attaches it and marks every property modified, so
                    // the full row is written.
                    oldInfo = await this.FindAsync(applicationId, folder.Id);
                }

                // The application is always taken from the argument, whatever ApplicationId the
                // caller set on the folder.
                folder.ApplicationId = applicationId;
                if (oldInfo != null)
                {
                    var oldParentId = oldInfo.ParentId;
                    oldInfo.ApplicationId = applicationId;
                    // Existing rows are forced to the Folder node type on every full save.
                    oldInfo.NodeTypeObj = NodeTypeEnum.Folder;
                    oldInfo.Status = folder.Status;
                    oldInfo.Name = folder.Name;
                    oldInfo.Description = folder.Description;
                    oldInfo.SortOrder = folder.SortOrder;
                    oldInfo.FolderPath = folder.FolderPath;
                    oldInfo.ImageUrl = folder.ImageUrl;
                    oldInfo.MappedId = folder.MappedId;
                    oldInfo.MappedPath = folder.MappedPath;
                    // Only a non-null parent that differs from the stored one sets the reorder
                    // flag. Clearing the parent to null does not.
                    if (folder.ParentId.HasValue && folder.ParentId != oldParentId)
                    {
                        oldInfo.ParentId = folder.ParentId;
                        reorder = true;
                    }
                    
                    oldInfo.ObjectId = folder.ObjectId;
                    oldInfo.ObjectType = folder.ObjectType;
                    
                    oldInfo.ParentId = folder.ParentId;
                    oldInfo.MetaContentType = folder.MetaContentType;
                    oldInfo.MetadataJson = folder.MetadataJson;
                    oldInfo.OwnerId = folder.OwnerId;
                    oldInfo.IsDeleted = folder.IsDeleted;
                    oldInfo.IsPublish = folder.IsPublish;
                    oldInfo.IsSearchable = folder.IsSearchable;
                    oldInfo.RelatedBaseCategory = folder.RelatedBaseCategory;
                    oldInfo.RelatedFondId = folder.RelatedFondId;
                    oldInfo.RelatedArchiveTypeId = folder.RelatedArchiveTypeId;
                    oldInfo.RelatedRecordCollectionId = folder.RelatedRecordCollectionId;
                    oldInfo.RelatedRecordId = folder.RelatedRecordId;
                    oldInfo.RelatedProjectId = folder.RelatedProjectId;
                    oldInfo.RelatedTaskId = folder.RelatedTaskId;
                    oldInfo.RelatedRespartnerId = folder.RelatedRespartnerId;
                    oldInfo.RelatedObject1 = folder.RelatedObject1;
                    oldInfo.RelatedObject1Type = folder.RelatedObject1Type;
                    oldInfo.RelatedObject2 = folder.RelatedObject2;
                    oldInfo.RelatedObject2Type = folder.RelatedObject2Type;
                    oldInfo.MetadataObj = folder.MetadataObj;
                    oldInfo.MetadataContentObj = folder.MetadataContentObj;
                    oldInfo.LabelsObjs = folder.LabelsObjs;
                    oldInfo.ACLObject = folder.ACLObject;

                    // ReorderFolders passes a null actor, so a background reorder keeps the
                    // previous modifier while still refreshing the modification time.
                    if (actorId != null)
                    {
                        oldInfo.LastModifiedByUserId = actorId;
                    }

                    // DateTime.Now is local server time, not UTC.
                    oldInfo.LastModifiedOnDate = DateTime.Now;

                    this._dbContext.VirtualFolders.Update(oldInfo);
                    updated.Add(oldInfo);
                }
                else
                {
                    // A new folder with no explicit owner is owned by the acting user, or stays
                    // ownerless when actorId is null.
                    folder.OwnerId = folder.OwnerId ?? actorId;
                    if (actorId != null)
                    {
                        folder.CreatedByUserId = actorId;
                    }
                    folder.CreatedOnDate = DateTime.Now;

                    if (actorId != null)
                    {
                        folder.LastModifiedByUserId = actorId;
                    }
                    folder.LastModifiedOnDate = DateTime.Now;

                    this._dbContext.VirtualFolders.Add(folder);
                    updated.Add(folder);
                    // Every insert needs a reorder, because a new folder has to be placed in the
                    // tree.
                    reorder = true;
                }
            }
            // One SaveChangesAsync covers the whole batch. If it throws, the cache is not
            // invalidated and no reorder job is queued.
            await this._dbContext.SaveChangesAsync();
            // The cache is cleared only after the database write, so a reload cannot pick up the
            // pre-save state.
            this.InvalidCache(applicationId);

            if (reorder)
            {
                // Hangfire stores the method call and the applicationId argument, then runs it
                // later on a worker. It runs after the commit above, so it reads the saved data.
                BackgroundJob.Enqueue(() => this.ReorderFolders(applicationId));
            }
            return updated;
        }

        /// <summary>
        /// Wraps the batch overload. Every input folder ends up in the returned list, so this
        /// returns the saved folder rather than null.
        /// </summary>
        public virtual async Task<VirtualFolder> SaveAsync(Guid applicationId, VirtualFolder folder, Guid actorId)
        {
            return (await this.SaveAsync(applicationId, new VirtualFolder[] { folder }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// The route id overrides any Id already set on folderInfo. The result is null when no
        /// non-deleted folder has that id.
        /// </summary>
        public virtual async Task<VirtualFolder> UpdatePatchInfoAsync(Guid applicationId, Guid folderId, VirtualFolder folderInfo, Guid actorId)
        {
            folderInfo.Id = folderId;
            return (await this.UpdatePatchInfoAsync(applicationId, new VirtualFolder[] { folderInfo }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// Partial update: a field is copied only when the incoming value is set. Strings are
        /// mostly checked with IsNullOrWhiteSpace, and nullable ids with HasValue. Ids that match
        /// no non-deleted folder are skipped silently and are missing from the result.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<VirtualFolder> folders, Guid actorId)
        {
            var reorder = false;
            var updated = new List<VirtualFolder>();

            foreach (var folder in folders)
            {
                var oldInfo = await this.FindAsync(applicationId, folder.Id);
                if (oldInfo != null)
                {
                    // A blank name is ignored, so a name can never be cleared here. Description,
                    // FolderPath and the fields checked only against null accept an empty string
                    // and can be cleared.
                    if (!string.IsNullOrWhiteSpace(folder.Name))
                    {
                        oldInfo.Name = folder.Name;
                    }

                    if (folder.Description != null)
                    {
                        oldInfo.Description = folder.Description;
                    }

                    if (folder.FolderPath != null)
                    {
                        oldInfo.FolderPath = folder.FolderPath;
                    }

                    if (folder.ImageUrl != null)
                    {
                        oldInfo.ImageUrl = folder.ImageUrl;
                    }

                    if (folder.MappedId != null)
                    {
                        oldInfo.MappedId = folder.MappedId;
                    }

                    if (folder.MappedPath != null)
                    {
                        oldInfo.MappedPath = folder.MappedPath;
                    }

                    // Moving a folder resets RelatedObjectIdList and schedules a reorder. Passing
                    // the current parent changes nothing.
                    if (folder.ParentId.HasValue && folder.ParentId != oldInfo.ParentId)
                    {
                        oldInfo.RelatedObjectIdList = new List<string>();
                        oldInfo.ParentId = folder.ParentId;
                        reorder = true;
                    }

                    if (!string.IsNullOrWhiteSpace(folder.MetaContentType))
                    {
                        oldInfo.MetaContentType = folder.MetaContentType;
                    }
                    if (!string.IsNullOrWhiteSpace(folder.MetadataJson))
                    {
                        oldInfo.MetadataJson = folder.MetadataJson;
                    }
                    if (folder.OwnerId.HasValue)
                    {
                        oldInfo.OwnerId = folder.OwnerId;
                    }
                    if (folder.RelatedBaseCategory.HasValue)
                    {
                        oldInfo.RelatedBaseCategory = folder.RelatedBaseCategory;
                    }

                    if (folder.RelatedFondId.HasValue)
                    {
                        oldInfo.RelatedFondId = folder.RelatedFondId;
                    }

                    if (folder.RelatedArchiveTypeId.HasValue)
                    {
                        oldInfo.RelatedArchiveTypeId = folder.RelatedArchiveTypeId;
                    }

                    if (folder.RelatedRecordCollectionId.HasValue)
                    {
                        oldInfo.RelatedRecordCollectionId = folder.RelatedRecordCollectionId;
                    }

                    if (folder.RelatedRecordId.HasValue)
                    {
                        oldInfo.RelatedRecordId = folder.RelatedRecordId;
                    }

                    if (folder.RelatedProjectId.HasValue)
                    {
                        oldInfo.RelatedProjectId = folder.RelatedProjectId;
                    }

                    if (folder.RelatedTaskId.HasValue)
                    {
                        oldInfo.RelatedTaskId = folder.RelatedTaskId;
                    }

                    if (folder.RelatedRespartnerId.HasValue)
                    {
                        oldInfo.RelatedRespartnerId = folder.RelatedRespartnerId;
                    }

                    if (folder.RelatedObject1.HasValue)
                    {
                        oldInfo.RelatedObject1 = folder.RelatedObject1;
                    }

                    if (!string.IsNullOrWhiteSpace(folder.RelatedObject1Type))
                    {
                        oldInfo.RelatedObject1Type = folder.RelatedObject1Type;
                    }

                    if (folder.RelatedObject2.HasValue)
                    {
                        oldInfo.RelatedObject2 = folder.RelatedObject2;
                    }

                    if (!string.IsNullOrWhiteSpace(folder.RelatedObject2Type))
                    {
                        oldInfo.RelatedObject2Type = folder.RelatedObject2Type;
                    }


                    if (folder.ObjectId.HasValue)
                    {
                        oldInfo.ObjectId = folder.ObjectId;
                    }

                    if (!string.IsNullOrWhiteSpace(folder.ObjectType))
                    {
                        oldInfo.ObjectType = folder.ObjectType;
                    }

                    if (folder.LabelsObjs != null)
                    {
                        oldInfo.LabelsObjs = folder.LabelsObjs;
                    }
                    if (!string.IsNullOrWhiteSpace(folder.LabelsJson))
                    {
                        oldInfo.LabelsJson = folder.LabelsJson;
                    }

                    if (folder.MetadataObj != null)
                    {
                        oldInfo.MetadataObj = folder.MetadataObj;
                    }

                    // An incoming ACL replaces the stored one only when it carries an item list.
                    if (folder.ACLObject != null && folder.ACLObject.ACLItems != null)
                    {
                        oldInfo.ACLObject = folder.ACLObject;
                    }

                    // After a patch the stored ACL is never null and its item list is never null,
                    // even when the folder had none before.
                    if (oldInfo.ACLObject == null)
                    {
                        oldInfo.ACLObject = new ACLObject();
                    }

                    if (oldInfo.ACLObject.ACLItems == null)
                    {
                        oldInfo.ACLObject.ACLItems = new List<ACLItem>();
                    }

                    if (folder.RelatedRoleCodeObjects != null)
                    {
                        oldInfo.RelatedRoleCode = folder.RelatedRoleCode;
                    }
                    if (!string.IsNullOrWhiteSpace(folder.RelatedRoleCode))
                    {
                        oldInfo.RelatedRoleCode = folder.RelatedRoleCode;
                    }
                    if (!string.IsNullOrWhiteSpace(folder.ImageUrl))
                    {
                        oldInfo.ImageUrl = folder.ImageUrl;
                    }

                    // Unlike the full save, the patch always stamps the modifier, because actorId
                    // is not nullable here.
                    oldInfo.LastModifiedOnDate = DateTime.Now;
                    oldInfo.LastModifiedByUserId = actorId;

                    this._dbContext.VirtualFolders.Update(oldInfo);
                    updated.Add(oldInfo);
                }
            }

            await this._dbContext.SaveChangesAsync();
            // Same order as the full save: the cache is cleared after the write, and the reorder
            // job is queued only after both.
            this.InvalidCache(applicationId);

            if (reorder)
            {
                BackgroundJob.Enqueue(() => this.ReorderFolders(applicationId));
            }

            return updated;
        }

        /// <summary>
        /// Soft delete: the row stays in the table and only its IsDeleted flag is set.
        /// </summary>
        public virtual async Task<VirtualFolder> DeleteAsync(Guid applicationId, Guid folderId, Guid actorId)
        {
            // A folder that is already deleted is missing from the cached list, so deleting it a
            // second time throws NotFoundException.
            var exist = await this.FindAsync(applicationId, folderId);
            if (exist == null)
            {
                throw new NotFoundException("FolderNotFound");
            }

            exist.IsDeleted = true;
            this._dbContext.VirtualFolders.Update(exist);
            await this._dbContext.SaveChangesAsync();

            // After the cache is cleared, the deleted folder disappears from every list and
            // lookup. Its descendants are not touched.
            this.InvalidCache(applicationId);
            return exist;
        }

        /// <summary>
        /// Every read method goes through this list. The database is queried only when the cache
        /// has no entry for the application.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> ListAllAsync(Guid applicationId)
        {
            var cacheKey = BuildAllCacheKey(applicationId);
            return await this._cacheService.GetOrCreate(cacheKey, async () =>
            {
                // AsNoTracking means the loaded folders are not attached to the context. The write
                // methods therefore attach them explicitly with Update.
                var items = await this._dbContext.VirtualFolders.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.IsDeleted == false).ToListAsync();
                return items;
            });
        }

        /// <summary>
        /// The filter is deferred and calls folderIds.Contains for each folder. A lazily built
        /// folderIds sequence is enumerated again per folder and on each enumeration of the result.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> folderIds)
        {
            return (await this.ListAllAsync(applicationId)).Where(x => folderIds.Contains(x.Id));
        }

        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes)
        {
            // Null or empty role codes return an empty list rather than every folder.
            if (roleCodes == null || !roleCodes.Any()) 
            { 
                return new List<VirtualFolder>(); 
            }

            // A folder matches when at least one of its role codes appears in roleCodes.
            return (await this.ListAllAsync(applicationId)).Where(x => x.RelatedRoleCodeObjects != null && x.RelatedRoleCodeObjects.Intersect(roleCodes).Any());
        }

        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByOwnerAsync(Guid applicationId, Guid ownerId)
        {
            return (await this.ListAllAsync(applicationId)).Where(x => x.OwnerId == ownerId);
        }

        /// <summary>
        /// PageSize defaults to 20 and CurrentPage to 1. These defaults are written back onto the
        /// caller's query object.
        /// </summary>
        public virtual async Task<Pagination<VirtualFolder>> GetAllAsync(Guid applicationId, FolderQueryModel query)
        {
            var all = await this.ListAllAsync(applicationId);

            query.PageSize = query.PageSize ?? 20;
            query.CurrentPage = query.CurrentPage ?? 1;
            string sort = QueryUtils.FormatSortInput(query.Sort);
            var predicate = BuildQuery(applicationId, query);
            // The filter runs in memory over the cached list, not as SQL. The ApplicationId check
            // inside the predicate repeats the scope of ListAllAsync.
            IEnumerable<VirtualFolder> content = all.Where(predicate);
            int currentPage = query.CurrentPage ?? 1;
            int size = query.PageSize ?? 20;
            return content.GetPaged(currentPage, size, sort);
        }

        /// <summary>
        /// A null parentId returns every folder of the application, not only the top-level ones.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> ListByParentAsync(Guid applicationId, Guid? parentId)
        {
            return (await this.ListAllAsync(applicationId)).Where(x => !parentId.HasValue || x.ParentId == parentId);
        }

        /// <summary>
        /// Returns the folder and every folder whose c_left to c_right range encloses it, ordered
        /// from the outermost. For root (1,10), child (2,5) and grandchild (3,4), asking for the
        /// grandchild returns root, child and grandchild.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetAncestors(Guid applicationId, Guid? childFolderId)
        {
            // Null is returned, not an empty sequence, both for a missing id and for an unknown
            // folder. Callers must check for null.
            if (childFolderId.HasValue == false)
            {
                return null;
            }

            var all = await this.ListAllAsync(applicationId);
            var folder = await this.FindAsync(applicationId, childFolderId.Value);
            if (folder == null)
            {
                return null;
            }

            var found = all.Where(x => (x.c_left <= folder.c_left && x.c_right >= folder.c_right)).OrderBy(x => x.c_left);
            return found;
        }

        /// <summary>
        /// Returns the folder and every folder whose range lies inside its own, ordered by c_left.
        /// With root (1,10), child (2,5) and grandchild (3,4), asking for the child returns the
        /// child and the grandchild.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetDescendents(Guid applicationId, Guid? parentFolderId)
        {
            if (parentFolderId.HasValue == false)
            {
                return null;
            }

            var all = await this.ListAllAsync(applicationId);
            var folder = await this.FindAsync(applicationId, parentFolderId.Value);
            if (folder == null)
            {
                return null;
            }

            var found = all.Where(x => (x.c_left >= folder.c_left && x.c_right <= folder.c_right)).OrderBy(x => x.c_left);
            return found;
        }

        /// <summary>
        /// The anchor folder is found whatever its Type. Only the returned ancestors are filtered
        /// by type, so the folder itself is included only when its own Type matches.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetAncestors(Guid applicationId, string type, Guid? childFolderId)
        {
            if (childFolderId.HasValue == false)
            {
                return null;
            }

            var all = await this.ListAllAsync(applicationId);
            var folder = await this.FindAsync(applicationId, childFolderId.Value);
            if (folder == null)
            {
                return null;
            }

            var found = all.Where(x => x.Type == type && (x.c_left <= folder.c_left && x.c_right >= folder.c_right)).OrderBy(x => x.c_left);
            return found;
        }

        /// <summary>
        /// The anchor folder is looked up regardless of type. Only the returned descendants must
        /// match type.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetDescendents(Guid applicationId, string type, Guid? parentFolderId)
        {
            if (parentFolderId.HasValue == false)
            {
                return null;
            }

            var all = await this.ListAllAsync(applicationId);
            var folder = await this.FindAsync(applicationId, parentFolderId.Value);
            if (folder == null)
            {
                return null;
            }

            var found = all.Where(x => x.Type == type && (x.c_left >= folder.c_left && x.c_right <= folder.c_right)).OrderBy(x => x.c_left);
            return found;
        }

        /// <summary>
        /// Returns null when the id exists but its Type differs.
        /// </summary>
        public virtual async Task<VirtualFolder> FindAsync(Guid applicationId, string type, Guid folderId)
        {
            return (await this.ListAllAsync(applicationId)).FirstOrDefault(x => x.Id == folderId && x.Type == type);
        }

        public virtual async Task<VirtualFolder> FindAsync(Guid applicationId, Guid folderId)
        {
            return (await this.ListAllAsync(applicationId)).FirstOrDefault(x => x.Id == folderId);
        }


        /// <summary>
        /// PageSize 9999 makes a single page, so at most 9999 matching folders are returned.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId)
        {
            var listParam = new FolderQueryModel();
            listParam.RelatedObjectId = relatedObjectId;
            listParam.PageSize = 9999;
            var result = await this.GetAllAsync(applicationId, listParam);
            return result.Content;
        }

        /// <summary>
        /// Links a folder to an object through the VirtualFolderSetRelatedObject stored procedure,
        /// bypassing the change tracker. The command runs on the context's own connection.
        /// </summary>
        public virtual async Task<VirtualFolder> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid folderId, Guid actorId)
        {
            using(var command = this._dbContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = "VirtualFolderSetRelatedObject";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@ObjectType", objectType));
                command.Parameters.Add(new SqlParameter("@ObjectId", objectId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));

                // OpenConnectionAsync opens the context's connection, so the raw command created
                // from it can run.
                await this._dbContext.Database.OpenConnectionAsync();
                var result = await command.ExecuteNonQueryAsync();
                // No affected rows counts as failure. ExecuteNonQuery also reports -1 when the
                // procedure returns no row counts, and that also throws here.
                if (result <= 0)
                {
                    throw new ArgumentException("Cannot update folder.");
                }
            }
            // The procedure changed the table outside EF, so the cache must be cleared before
            // FindAsync reloads the updated folder.
            this.InvalidCache(applicationId);
            return await this.FindAsync(applicationId, folderId);
        }


        /// <summary>
        /// Runs as the Hangfire job queued by the save methods. It loads all non-deleted folders
        /// and passes them through ReorderParentsChildren. It then saves them back through the full
        /// SaveAsync with no actor. Every item has an id, so each one takes the update branch of
        /// SaveAsync.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task ReorderFolders(Guid applicationId)
        {
            var items = await this.ListAllAsync(applicationId);
            items.ReorderParentsChildren();
            // If SaveAsync sees a parent that differs from the stored row, it queues yet another
            // reorder job.
            await SaveAsync(applicationId, items, null);
            this.InvalidCache(applicationId);
        }

        [Obsolete()]
        public virtual async Task ReorderFolders2(Guid applicationId, string type)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@ApplicationId", applicationId));
            parameters.Add(new SqlParameter("@Type", type));
            // SetCommandTimeout applies to this context instance, so the 90-second timeout also
            // affects later commands run through the same context.
            this._dbContext.Database.SetCommandTimeout(90);
            await this._dbContext.ExecuteCommand("VirtualFoldersReorder2", parameters);
            this.InvalidCache(applicationId);
        }

        /// <summary>
        /// Removes the single per-application list. Every cached read for that application then
        /// reloads from the database.
        /// </summary>
        public virtual void InvalidCache(Guid applicationId)
        {
            var cacheKey = BuildAllCacheKey(applicationId);
            this._cacheService.Remove(cacheKey);
        }

        private string BuildAllCacheKey(Guid applicationId)
        {
            return CachePrefix + "All-" + applicationId;
        }

        /// <summary>
        /// Returns the member name from a lambda such as () =&gt; folder.Name. Any other body, such
        /// as a method call or constant, is not a MemberExpression and throws ArgumentException.
        /// </summary>
        private string GetPropertyName<T>(Expression<Func<T>> propertyLambda)
        {
            var body = propertyLambda.Body as MemberExpression;
            if (body == null)
            {
                throw new ArgumentException("You must pass a lambda of the form: '() => Class.Property' or '() => object.Property'");
            }
            return body.Member.Name;
        }

        /// <summary>
        /// Builds the filter used by GetAllAsync by AND-ing a clause for each query field that is
        /// set. The lambdas capture the query object itself, so changes to query made before the
        /// delegate runs change what it matches.
        /// </summary>
        public static Func<VirtualFolder, Boolean> BuildQuery(Guid applicationId, FolderQueryModel query)
        {
            // Starts from an always-true expression, so a query with no fields set matches every
            // folder of the application.
            var predicated = GALREVAN.Framework.Common.Extensions.PredicateBuilder.True<VirtualFolder>();
            predicated = predicated.And(s => s.ApplicationId == applicationId);

            if (!string.IsNullOrEmpty(query.Name))
            {
                predicated = predicated.And(s => s.Name == query.Name);
            }

            if (query.Id.HasValue)
            {
                predicated = predicated.And(s => s.Id == query.Id);
            }

            // A non-null but empty ListId matches no folder at all.
            if (query.ListId != null)
            {
                predicated = predicated.And(s => query.ListId.Contains(s.Id));
            }

            // The search terms are OR-ed together, and the group is AND-ed with the other
            // conditions. The terms ["tax","invoice"] match a folder named "Tax 2" or one whose
            // description contains "invoice".
            if (query.ListTextSearch != null && query.ListTextSearch.Count > 0)
            {
                Expression<Func<VirtualFolder, bool>> or = GALREVAN.Framework.Common.Extensions.PredicateBuilder.False<VirtualFolder>();

                foreach (var item in query.ListTextSearch)
                {
                    // Matching is a case-insensitive substring test on Name or Description.
                    // ToLower follows the current culture.
                    or = or.Or(x => (x.Name != null && x.Name.ToLower().Contains(item.ToLower())) || (x.Description != null && x.Description.ToLower().Contains(item.ToLower())));
                }
                predicated = predicated.And(or);
            }

            // The full-text value is matched as one substring, not split into words.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                predicated = predicated.And(x => (x.Name != null && x.Name.ToLower().Contains(query.FullTextSearch.ToLower())) ||
                    (x.Description != null && x.Description.ToLower().Contains(query.FullTextSearch.ToLower())));
            }

            if (!string.IsNullOrEmpty(query.Type))
            {
                predicated = predicated.And(x => x.Type == query.Type);
            }

            if (query.IsSearchable.HasValue)
            {
                predicated = predicated.And(x => x.IsSearchable == query.IsSearchable.Value);
            }

            if (query.IsSearchable.HasValue)
            {
                predicated = predicated.And(x => x.IsSearchable == query.IsSearchable.Value);
            }

            // check relatedObject in folder
            if (query.RelatedObjectId.HasValue)
            {
                // An empty Guid is treated as no filter, rather than matching folders with empty
                // related ids.
                if (query.RelatedObjectId.Value != Guid.Empty)
                {
                    var objId = query.RelatedObjectId.Value;
                    // A folder matches when the id appears in any of its related-id fields or in
                    // ObjectId. Null fields never equal objId.
                    predicated = predicated.And(x => x.RelatedBaseCategory == objId || x.RelatedFondId == objId ||
                    x.RelatedRecordId == objId || x.RelatedRecordCollectionId == objId ||
                    x.RelatedArchiveTypeId == objId || x.RelatedProjectId == objId ||
                    x.RelatedTaskId == objId || x.RelatedRespartnerId == objId || 
                    x.RelatedRescontactId == objId || x.ObjectId == objId);
                }
            }
            // Compiling produces a delegate for in-memory LINQ. That is why callers filter the
            // cached list rather than an IQueryable.
            return predicated.Compile();
        }
    }
}
