/*
 * Stores and queries the virtual folders of each application through the EF Core data context, and
 * answers every read from one cached list of an application's non-deleted folders. Each write
 * first goes to the database, and then the application's cache key is removed so that the next
 * read loads the list again. Saves and patches also run the VirtualFoldersReorder stored
 * procedure, which recomputes the c_left/c_right bounds that GetAncestors and GetDescendents use
 * as range tests. Filtering and paging run in memory on the cached list, using a predicate
 * compiled from the query model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Common.ACL;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Business.Models;
using Microsoft.Data.SqlClient;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Every public read calls ListAllAsync, so any change written outside this class is only seen
    /// after InvalidCache runs for that application.
    /// </summary>
    public class FolderRepository : IFolderRepository
    {
        /// <summary>
        /// Joined with "All-" and the application id in BuildAllCacheKey, which gives one key per
        /// application, for example "Sfolder-All-" followed by the id.
        /// </summary>
        private const string CachePrefix = "Sfolder-";

        /// <summary>
        /// Used both for LINQ reads and for raw stored procedure calls; SetRelatedFolder opens its
        /// connection directly.
        /// </summary>
        private readonly FileMngDataContext _dbContext;
        private readonly ICacheService _cacheService;

        public FolderRepository(FileMngDataContext dataContext, ICacheService cacheService)
        {
            this._dbContext = dataContext;
            this._cacheService = cacheService;
        }

        /// <summary>
        /// An empty Id means insert with a new Guid. Any other Id is looked up, and if no
        /// non-deleted folder in this application has that Id, the folder is still inserted under
        /// the Id the caller gave.
        /// </summary>
        public virtual async Task<VirtualFolder> SaveAsync(Guid applicationId, VirtualFolder folder, Guid actorId)
        {
            VirtualFolder oldInfo = null;
            if (folder.Id == Guid.Empty)
            {
                folder.Id = Guid.NewGuid();
            }
            else
            {
                oldInfo = await this.FindAsync(applicationId, folder.Id);
            }

            folder.ApplicationId = applicationId;
            if (oldInfo != null)
            {
                // Nearly every field is overwritten, including with nulls, so callers must send
                // the full folder. CreatedByUserId and CreatedOnDate are not copied, so the stored
                // creation data is kept.
                oldInfo.ParentId = folder.ParentId;
                oldInfo.ApplicationId = applicationId;
                // The node type is forced to VirtualFolder on update; on insert it is left as the
                // caller set it.
                oldInfo.NodeTypeObj = NodeTypeEnum.VirtualFolder;
                oldInfo.Status = folder.Status;
                oldInfo.Name = folder.Name;
                oldInfo.Description = folder.Description;
                oldInfo.SortOrder = folder.SortOrder;
                oldInfo.FolderPath = folder.FolderPath;
                oldInfo.ImageUrl = folder.ImageUrl;
                oldInfo.MappedId = folder.MappedId;
                oldInfo.MappedPath = folder.MappedPath;

                oldInfo.ObjectId = folder.ObjectId;
                oldInfo.ObjectType = folder.ObjectType;
                oldInfo.ParentId = folder.ParentId;
                oldInfo.MetaContentType = folder.MetaContentType;
                oldInfo.MetadataJson = folder.MetadataJson;
                oldInfo.OwnerId = folder.OwnerId;
                oldInfo.IsDeleted = folder.IsDeleted;
                oldInfo.IsPublish = folder.IsPublish;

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

                // Only the serialized ACL string is copied here; ACLObject is not assigned in this
                // branch.
                oldInfo.ACL = folder.ACL;
                oldInfo.LastModifiedByUserId = actorId;
                oldInfo.LastModifiedOnDate = DateTime.Now;

                this._dbContext.VirtualFolders.Update(oldInfo);
            }
            else
            {
                // Created and modified fields get the same actor, but DateTime.Now is read twice,
                // so the two times can differ slightly.
                folder.CreatedByUserId = actorId;
                folder.CreatedOnDate = DateTime.Now;
                folder.LastModifiedByUserId = actorId;
                folder.LastModifiedOnDate = DateTime.Now;

                this._dbContext.VirtualFolders.Add(folder);
            }
            // The row is saved before the reorder, because the stored procedure reads the database
            // and not the context.
            this._dbContext.SaveChanges();

            await this.ReorderFolders(applicationId);
            this.InvalidCache(applicationId);
            // When an existing folder is updated, the tracked oldInfo is written and returned, so
            // the caller gets the stored created fields.
            return oldInfo ?? folder;
        }


        public virtual async Task<VirtualFolder> UpdatePatchInfoAsync(Guid applicationId, Guid folderId, VirtualFolder folderInfo, Guid actorId)
        {
            // The id argument overrides any Id in the body, and a missing folder raises
            // NotFoundException from the batch overload.
            folderInfo.Id = folderId;
            return (await UpdatePatchInfoAsync(applicationId, new[] { folderInfo }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// Patch semantics: null or whitespace strings and null nullable values leave the stored
        /// value unchanged, so this path cannot clear a field. Folders are fetched one at a time
        /// from the cached list.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<VirtualFolder> folders, Guid actorId)
        {
            var updated = new List<VirtualFolder>();

            foreach (var folder in folders)
            {
                // Each folder must already exist in this application; a missing one is not found.
                var oldInfo = await this.FindAsync(applicationId, folder.Id);
                // It throws before SaveChangesAsync is reached, so no folder of the batch is saved
                // when any id is unknown.
                if (oldInfo == null)
                    throw new NotFoundException("FolderNotFound");
                if (!string.IsNullOrWhiteSpace(folder.Name))
                    oldInfo.Name = folder.Name;

                if (!string.IsNullOrWhiteSpace(folder.Description))
                    oldInfo.Description = folder.Description;

                if (!string.IsNullOrWhiteSpace(folder.FolderPath))
                    oldInfo.FolderPath = folder.FolderPath;

                if (!string.IsNullOrWhiteSpace(folder.ImageUrl))
                    oldInfo.ImageUrl = folder.ImageUrl;

                if (!string.IsNullOrWhiteSpace(folder.MappedId))
                    oldInfo.MappedId = folder.MappedId;

                if (!string.IsNullOrWhiteSpace(folder.MappedPath))
                    oldInfo.MappedPath = folder.MappedPath;

                if (folder.ParentId.HasValue)
                    oldInfo.ParentId = folder.ParentId;

                if (!string.IsNullOrWhiteSpace(folder.MetaContentType))
                    oldInfo.MetaContentType = folder.MetaContentType;

                if (!string.IsNullOrWhiteSpace(folder.MetadataJson))
                    oldInfo.MetadataJson = folder.MetadataJson;

                if (folder.OwnerId.HasValue)
                    oldInfo.OwnerId = folder.OwnerId;

                if (folder.RelatedBaseCategory.HasValue)
                    oldInfo.RelatedBaseCategory = folder.RelatedBaseCategory;

                if (folder.RelatedFondId.HasValue)
                    oldInfo.RelatedFondId = folder.RelatedFondId;

                if (folder.RelatedArchiveTypeId.HasValue)
                    oldInfo.RelatedArchiveTypeId = folder.RelatedArchiveTypeId;

                if (folder.RelatedRecordCollectionId.HasValue)
                    oldInfo.RelatedRecordCollectionId = folder.RelatedRecordCollectionId;

                if (folder.RelatedRecordId.HasValue)
                    oldInfo.RelatedRecordId = folder.RelatedRecordId;

                if (folder.RelatedProjectId.HasValue)
                    oldInfo.RelatedProjectId = folder.RelatedProjectId;

                if (folder.RelatedTaskId.HasValue)
                    oldInfo.RelatedTaskId = folder.RelatedTaskId;

                if (folder.RelatedRespartnerId.HasValue)
                    oldInfo.RelatedRespartnerId = folder.RelatedRespartnerId;

                if (folder.RelatedObject1.HasValue)
                    oldInfo.RelatedObject1 = folder.RelatedObject1;

                if (!string.IsNullOrWhiteSpace(folder.RelatedObject1Type))
                    oldInfo.RelatedObject1Type = folder.RelatedObject1Type;

                if (folder.RelatedObject2.HasValue)
                    oldInfo.RelatedObject2 = folder.RelatedObject2;

                if (!string.IsNullOrWhiteSpace(folder.RelatedObject2Type))
                    oldInfo.RelatedObject2Type = folder.RelatedObject2Type;

                if (folder.ObjectId.HasValue)
                    oldInfo.ObjectId = folder.ObjectId;

                if (!string.IsNullOrWhiteSpace(folder.ObjectType))
                    oldInfo.ObjectType = folder.ObjectType;

                if (!string.IsNullOrWhiteSpace(folder.ACL))
                    oldInfo.ACL = folder.ACL;

                // A new ACLObject replaces the old one only when it carries an item list; an
                // ACLObject with null ACLItems is ignored.
                if (folder.ACLObject != null && folder.ACLObject.ACLItems != null)
                    oldInfo.ACLObject = folder.ACLObject;

                if (folder.OwnerId.HasValue)
                    oldInfo.OwnerId = folder.OwnerId;

                // The ACL object and its item list are made non-null so that the AddRange below
                // cannot fail on a folder that has no ACL yet.
                if (oldInfo.ACLObject == null)
                    oldInfo.ACLObject = new ACLObject();

                if (oldInfo.ACLObject.ACLItems == null)
                    oldInfo.ACLObject.ACLItems = new List<ACLItem>();

                // Each related role code becomes a full-access RoleUser item. It is appended to
                // the items already present, so existing grants are kept.
                if (folder.RelatedRoleCodeObjects != null)
                {
                    oldInfo.RelatedRoleCode = folder.RelatedRoleCode;
                    oldInfo.ACLObject.ACLItems.AddRange(folder.RelatedRoleCodeObjects.Select(x => new ACLItem(x, ObjectType.RoleUser, AccessType.FullAccess)));
                }

                // A non-blank RelatedRoleCode is applied even when RelatedRoleCodeObjects is null.
                if (!string.IsNullOrWhiteSpace(folder.RelatedRoleCode))
                    oldInfo.RelatedRoleCode = folder.RelatedRoleCode;

                oldInfo.LastModifiedOnDate = DateTime.Now;
                oldInfo.LastModifiedByUserId = actorId;
                this._dbContext.VirtualFolders.Update(oldInfo);
                updated.Add(oldInfo);
            }

            // All folders are saved in one SaveChangesAsync call, and then the tree is reordered
            // once. ReorderFolders also drops the cache, so no separate invalidation is needed here.
            await this._dbContext.SaveChangesAsync();
            await this.ReorderFolders(applicationId);
            return updated;
        }

        /// <summary>
        /// Soft delete that only sets IsDeleted. Because ListAllAsync filters deleted rows, the
        /// folder disappears from every read once the cache is dropped, and a second delete of the
        /// same id throws NotFoundException.
        /// </summary>
        public virtual async Task<VirtualFolder> DeleteAsync(Guid applicationId, Guid folderId, Guid actorId)
        {

            var exist = await this.FindAsync(applicationId, folderId);
            if (exist == null)
                throw new NotFoundException("FolderNotFound");

            exist.IsDeleted = true;
            this._dbContext.VirtualFolders.Update(exist);
            await this._dbContext.SaveChangesAsync();
            // No reorder runs here, so the remaining folders keep their current c_left/c_right
            // until the next save or patch.
            this.InvalidCache(applicationId);
            return exist;
        }

        /// <summary>
        /// On a cache miss, every folder of the application with IsDeleted false is loaded in one
        /// query. Other applications and deleted folders never appear in results built on this
        /// list.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> ListAllAsync(Guid applicationId)
        {
            var cacheKey = this.BuildAllCacheKey(applicationId);

            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                return await this._dbContext.VirtualFolders.Where(x => x.ApplicationId == applicationId &&
                                                                       x.IsDeleted == false)
                                                         .ToListAsync();
            });
        }

        public virtual async Task<IEnumerable<VirtualFolder>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> folderIds)
        {
            // Ids that match no cached folder are skipped without error; folderIds is searched
            // once per cached folder.
            return (await this.ListAllAsync(applicationId)).Where(x => folderIds.Contains(x.Id));
        }

        /// <summary>
        /// A null or empty role list returns an empty result at once, before the cache is touched.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes)
        {
            var res = new List<VirtualFolder>();
            if (roleCodes == null || !roleCodes.Any())
            {
                return res;
            }

            //1. get nodes
            var nodes = (await this.ListAllAsync(applicationId))
                    .Where(x => x.RelatedRoleCodeObjects != null)
                    .Where(x => x.RelatedRoleCodeObjects.Intersect(roleCodes).Any());

            //2. get children
            if (nodes.Any())
            {
                // Each matching node contributes its whole subtree, including itself, because the
                // descendant range test is inclusive.
                foreach (var node in nodes)
                {
                    // Every call reloads the cached list and looks the node up again, so the cost
                    // grows with the number of matching nodes.
                    var descendents = await this.GetDescendents(applicationId, node.Id);
                    res.AddRange(descendents);
                }
            }
            // Distinct, using VirtualFolder's default equality, is meant to drop folders that
            // appear under more than one matched node when the subtrees overlap.
            return res.Distinct();
        }

        /// <summary>
        /// Page size 20 and page 1 are the defaults, and they are written back into the caller's
        /// query object.
        /// </summary>
        public virtual async Task<Pagination<VirtualFolder>> GetAllAsync(Guid applicationId, FolderQueryModel query)
        {
            var dataRes = await this.ListAllAsync(applicationId);

            //1. filtering
            query.PageSize = query.PageSize ?? 20;
            query.CurrentPage = query.CurrentPage ?? 1;
            var sortInput = QueryUtils.FormatSortInput(query.Sort);
            // The predicate is compiled to a delegate, because it filters the in-memory cached
            // list rather than a database query.
            Func<VirtualFolder, bool> expression = BuildQuery(applicationId, query);
            return dataRes
                    .Where(expression)
                    .GetPaged(query.CurrentPage ?? 1, query.PageSize ?? 20, sortInput);
        }

        /// <summary>
        /// A null parentId returns every folder of the application, not only the top-level ones.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> ListByParentAsync(Guid applicationId, Guid? parentId)
        {
            return (await this.ListAllAsync(applicationId)).Where(x =>
            {
                if (parentId.HasValue)
                {
                    return x.ParentId == parentId;
                }
                return true;
            });
        }

        /// <summary>
        /// Nested-set test: an ancestor's bounds enclose the child's. With root (1,10), child (2,5)
        /// and grandchild (3,4), the grandchild's result is root, child, grandchild; it includes
        /// the folder itself, and c_left order puts the root first.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetAncestors(Guid applicationId, Guid childFolderId)
        {
            var all = await this.ListAllAsync(applicationId);
            var folder = await FindAsync(applicationId, childFolderId);

            var ancestors = all.Where(x => x.c_left <= folder.c_left && x.c_right >= folder.c_right)
                               .OrderBy(x => x.c_left);
            return ancestors;
        }

        /// <summary>
        /// Inclusive range test, so the parent is returned as well. With root (1,10), children
        /// (2,5) and (6,9) and grandchild (3,4), the root's result is 1,2,3,6 by c_left, which is
        /// depth-first order.
        /// </summary>
        public virtual async Task<IEnumerable<VirtualFolder>> GetDescendents(Guid applicationId, Guid parentFolderId)
        {
            var all = await this.ListAllAsync(applicationId);
            var folder = await FindAsync(applicationId, parentFolderId);

            var descendents = all.Where(x => x.c_left >= folder.c_left && x.c_right <= folder.c_right)
                               .OrderBy(x => x.c_left);
            return descendents;
        }

        /// <summary>
        /// A linear scan of the cached list, so an id that is deleted or belongs to another
        /// application returns null.
        /// </summary>
        public virtual async Task<VirtualFolder> FindAsync(Guid applicationId, Guid folderId)
        {
            return (await this.ListAllAsync(applicationId)).FirstOrDefault(x => x.Id
                                                                           == folderId);
        }


        //--------------------------------------------------
        public virtual async Task ReorderFolders(Guid applicationId)
        {
            // The application id is the only parameter, so the procedure renumbers the bounds of
            // every folder in that application.
            var parms = new List<SqlParameter>{
                new SqlParameter("@ApplicationId", applicationId),
            };
            // ReorderFolders rebuilds the nested-set bounds for the whole application. Dropping the
            // cache afterwards is required, because the cached entities still hold the old
            // c_left/c_right values.
            await this._dbContext.ExecuteCommand("VirtualFoldersReorder", parms);
            //************** remove cache
            this.InvalidCache(applicationId);
        }

        /// <summary>
        /// Only the key is removed; the next ListAllAsync call runs the database query again.
        /// </summary>
        public virtual void InvalidCache(Guid applicationId)
        {
            var cacheKey = this.BuildAllCacheKey(applicationId);
            this._cacheService.Remove(cacheKey);
        }

        private string BuildAllCacheKey(Guid applicationId)
        {
            return $"{CachePrefix}All-{applicationId}";
        }

        // The following helper functions retrieve the property name regardless of its type
        private string GetPropertyName<T>(Expression<Func<T>> propertyLambda)
        {
            // Only a body that is a member access is accepted; any other lambda shape throws
            // ArgumentException.
            var me = propertyLambda.Body as MemberExpression;
            if (me == null)
            {
                throw new ArgumentException("You must pass a lambda of the form: '() => Class.Property' or '() => object.Property'");
            }
            return me.Member.Name;
        }

        //--------------------------------------------------
        private Func<VirtualFolder, bool> BuildQuery(Guid applicationId, FolderQueryModel query)
        {
            // Starts from an always-true predicate, and each filter that is present is ANDed onto
            // it.
            Expression<Func<VirtualFolder, bool>> exp = PredicateBuilder.True<VirtualFolder>();

            exp = exp.And(s => s.ApplicationId == applicationId);
            if (!string.IsNullOrEmpty(query.Name))
            {
                exp = exp.And(s => s.Name == query.Name);
            }

            if (query.Id.HasValue)
            {
                exp = exp.And(s => s.Id == query.Id);
            }
            // A non-null but empty ListId matches no folder, while a null ListId applies no
            // filter.
            if (query.ListId != null)
            {
                exp = exp.And(s => query.ListId.Contains(s.Id));
            }

            if (query.ListTextSearch != null && query.ListTextSearch.Count > 0)
            {
                // Starts from false and ORs one clause per term, so a folder matches when any term
                // occurs in its Name or Description, ignoring case. With terms "report" and
                // "draft", a folder named "Draft plan" matches.
                var predict = PredicateBuilder.False<VirtualFolder>();
                foreach (string textSearch in query.ListTextSearch)
                {
                    predict = predict.Or(x => x.Name != null && x.Name.ToLower().Contains(textSearch.ToLower())
                                                || x.Description != null && x.Description.ToLower().Contains(textSearch.ToLower()));
                }

                //condition group OR for fulltxt search
                exp = exp.And(predict);
            }

            // A single search string with the same case-insensitive Name-or-Description test,
            // ANDed with the list search above when both are given.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                exp = exp.And(x => x.Name != null && x.Name.ToLower().Contains(query.FullTextSearch.ToLower())
                || x.Description != null && x.Description.ToLower().Contains(query.FullTextSearch.ToLower())
                );
            }

            if (query.RelatedObjectId.HasValue)
            {
                // One id is matched against the folder's own ObjectId and all its Related* links.
                var objId = query.RelatedObjectId.Value;
                exp = exp.And(x => x.ObjectId == objId || x.RelatedBaseCategory == objId || x.RelatedFondId == objId ||
                x.RelatedArchiveTypeId == objId || x.RelatedRecordCollectionId == objId || x.RelatedRecordId == objId ||
                x.RelatedProjectId == objId || x.RelatedTaskId == objId || x.RelatedRespartnerId == objId ||
                x.RelatedObject1 == objId || x.RelatedObject2 == objId);
            }

            // Compiling turns the expression tree into a delegate that runs against each cached
            // folder.
            return exp.Compile();
        }

        /// <summary>
        /// Only the first page of 9999 is returned, so any matches beyond that count are left out.
        /// </summary>
        public async Task<IEnumerable<VirtualFolder>> ListFoldersByRelatedObjectId(Guid applicationId, Guid relatedObjectId)
        {
            var res = await this.GetAllAsync(applicationId, new FolderQueryModel()
            {
                RelatedObjectId = relatedObjectId,
                PageSize = 9999
            });
            return res.Content;
        }

        /// <summary>
        /// Calls the VirtualFolderSetRelatedObject stored procedure directly on the context's
        /// connection, which is opened explicitly before the call.
        /// </summary>
        public async Task<VirtualFolder> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid folderId, Guid actorId)
        {
            using (var command = this._dbContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = $"VirtualFolderSetRelatedObject";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@ObjectType", objectType));
                command.Parameters.Add(new SqlParameter("@ObjectId", objectId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));
                await this._dbContext.Database.OpenConnectionAsync();
                var rs = await command.ExecuteNonQueryAsync();
                // The affected-row count decides success: zero or a negative count raises
                // ArgumentException, and the cache is then left as it was.
                if (rs <= 0)
                {
                    throw new ArgumentException("Cannot update folder.");
                }
            }

            // The cache is dropped before the lookup, so FindAsync reads the folder as the stored
            // procedure left it. No reorder runs here.
            this.InvalidCache(applicationId);
            return await this.FindAsync(applicationId, folderId);
        }
    }
}
