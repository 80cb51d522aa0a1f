/*
 * Answers node reads for one application from a list of its non-deleted VirtualFolders rows, which
 * is cached through ICacheService under a key built from the application id. Almost every read
 * calls ListAllAsync and filters that list in memory. FindAsync with ignoreCache set is the only
 * read that queries the database directly. GetAllAsync and CountAllAsync apply the same predicate
 * and parent filtering, so totals agree with pages, and ListByParentAsync and
 * ListFoldersByRelatedObjectId reuse GetAllAsync with a large page size. Ancestry and descent are
 * found by substring matches on CompletePath, and both save overloads end in a five-argument
 * SaveAsync.
 */
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Đại diện cho lớp NodeRepository
    /// </summary>
    /// <remarks>
    /// Tùy chỉnh Repository, để tối ưu database hoặc thao tác với cache
    /// </remarks>
    public partial class NodeRepository : INodeRepository, IFolderRepository
    {
        private const string CachePrefix = "Sfolder-";
        private readonly FileMngDataContext _dbContext;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// Khởi tạo lớp NodeRepository
        /// </summary>
        /// <param name="dataContext">Đại diện dataContext</param>
        /// <param name="cacheService">Đại diện cache service</param>
        public NodeRepository(FileMngDataContext dataContext, ICacheService cacheService)
        {
            _dbContext = dataContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Lấy toàn bộ dữ liệu Folder và lưu cache
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId)
        {
            // The key depends on applicationId, so each application gets its own cached list and
            // reads never mix nodes of different applications.
            var cacheKey = BuildAllCacheKey(applicationId);
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                // Rows are loaded without change tracking, so this context does not save edits
                // made to the returned entities on a later SaveChanges.
                return await _dbContext.VirtualFolders.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.IsDeleted == false).ToListAsync();
            });
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            var result = await ListAllAsync(applicationId);
            // Ids in nodeIds with no matching node are dropped, and a duplicate id still yields
            // the node once because the filter runs over the cached list.
            return result.Where(x => nodeIds.Contains(x.Id));
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListNodesByRelatedRolesAsync(Guid applicationId, IEnumerable<string> roleCodes)
        {
            // A null or empty role list returns an empty list at once, before the cached list is
            // loaded.
            if (roleCodes == null || !roleCodes.Any())
                return new List<NodeEntity>();

            var result = await ListAllAsync(applicationId);
            // A node is kept if it shares at least one role code, compared with default
            // case-sensitive string equality, and is not of type Folder; nodes with null role
            // codes are skipped.
            return result.Where(x => x.RelatedRoleCodeObjects != null
                && x.RelatedRoleCodeObjects.Intersect(roleCodes).Any()
                && x.NodeTypeObj != NodeTypeEnum.Folder);
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(Guid applicationId,Guid ownerId)
        {
            var result = await ListAllAsync(applicationId);
            // Keeps nodes of the given owner whose type is not Folder.
            return result.Where(x => x.OwnerId == ownerId && x.NodeTypeObj != NodeTypeEnum.Folder);
        }

        public virtual async Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query)
        {
            var allNode = await ListAllAsync(applicationId);
            // The defaults are written back onto the caller's query object, so the caller sees
            // them after the call.
            query.PageSize = query.PageSize ?? 20;
            query.CurrentPage = query.CurrentPage ?? 1;

            var predicate = BuildQuery(applicationId, query);
            var queryResult = allNode.Where(predicate);
            if (!query.GetRecursive)
            {
                //Trường hợp là tìm kiếm tất cả thì giữ nguyên các phần tử
                if(query.ParentId == null || query.ParentId == Guid.Empty)
                {
                    var parentIds = queryResult.Select(x => x.Id);
                    // With no parent given, a match is kept when it has no parent or its parent is
                    // not itself a match. Example: if folder A and its child B both match, only A
                    // is returned; if only B matches, B is returned.
                    queryResult = queryResult.Where(x => x.ParentId == null || x.ParentId == Guid.Empty || !parentIds.Contains((Guid)x.ParentId));
                }
                else if(query.ParentId != null && query.ParentId.HasValue && query.ParentId != Guid.Empty)
                {
                    // With a parent given, only direct children of that parent are kept.
                    queryResult = queryResult.Where(x => x.ParentId != null && x.ParentId == query.ParentId.Value);
                }              
            }

            var sort = string.Empty;
            // An empty sort or "-LastModifiedOnDate" is replaced by ascending node type and then
            // ascending name; any other input goes through FormatSortInput.
            if (string.IsNullOrWhiteSpace(query.Sort) || query.Sort.Equals("-LastModifiedOnDate")) {
                sort = $"+{nameof(NodeEntity.NodeTypeObj)},+{nameof(NodeEntity.Name)}";
            } else
            {
                sort = QueryUtils.FormatSortInput(query.Sort);
            }

            return queryResult
                .GetPaged(query.CurrentPage ?? 1, query.PageSize ?? 20, sort);
        }
        public virtual async Task<int> CountAllAsync(Guid applicationId,NodeQueryModel query)
        {
            var allNode = await ListAllAsync(applicationId);
            query.PageSize = query.PageSize ?? 20;
            query.CurrentPage = query.CurrentPage ?? 1;

            var sort = QueryUtils.FormatSortInput(query.Sort);
            var predicate = BuildQuery(applicationId, query);
            var queryResult = allNode.Where(predicate);
            if (!query.GetRecursive)
            {
                //Trường hợp là tìm kiếm tất cả thì giữ nguyên các phần tử
                if (query.ParentId == null || query.ParentId == Guid.Empty)
                {
                    var parentIds = queryResult.Select(x => x.Id);
                    // This is the same top-level-only filter as GetAllAsync, so totals match its
                    // pages when no parent is given.
                    queryResult = queryResult.Where(x => x.ParentId == null || x.ParentId == Guid.Empty || !parentIds.Contains((Guid)x.ParentId));
                }
                else if (query.ParentId != null && query.ParentId.HasValue && query.ParentId != Guid.Empty)
                {
                    // As in GetAllAsync, with a parent given only its direct children are counted.
                    queryResult = queryResult.Where(x => x.ParentId != null && x.ParentId == query.ParentId.Value);
                }
            }
            return queryResult
                .Count();
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId, NodeTypeEnum? nodeTypeObj)
        {
            // A null parent becomes Guid.Empty, which GetAllAsync treats as no parent, so the
            // top-level filter applies when GetRecursive is false. The page size of 99999 makes
            // the single first page hold up to 99999 nodes.
            var query = new NodeQueryModel
            {
                ParentId = parentId == null ? Guid.Empty : parentId.Value,
                PageSize = 99999,
                NodeTypeObj = nodeTypeObj,
                IncludeFile = true
            };
            return (await GetAllAsync(applicationId,query)).Content;
        }

        public virtual async Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId,Guid? childNodeId)
        {
            // A null id or an unknown node gives null, not an empty list.
            if (childNodeId == null) return null;
            var childNode = await FindAsync(applicationId,childNodeId.Value);
            if (childNode == null) return null;
            var all = await ListAllAsync(applicationId);
            // A node counts as an ancestor when its id text appears anywhere in the child's
            // CompletePath, ignoring case. Sorting by c_left ascending orders the result.
            return all
                .Where(x => childNode.CompletePath != null && childNode.CompletePath.Contains(x.Id.ToString(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.c_left);

        }
        public virtual async Task<IEnumerable<NodeEntity>> GetDescendents(Guid applicationId,Guid? parentNodeId)
        {
            if (parentNodeId == null) return null;
            var all = await ListAllAsync(applicationId);
            var parentNode = await FindAsync(applicationId,parentNodeId.Value);
            if (parentNode == null) return null;
            // Every node whose CompletePath contains the parent's id text is returned, ordered by
            // c_left.
            return all.Where(x => x.CompletePath != null && x.CompletePath.Contains(parentNode.Id.ToString(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.c_left);
        }

        public virtual async Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId,string type, Guid? childFolderId)
        {
            if (childFolderId == null) return null;
            var all = await ListAllAsync(applicationId);
            var childNode = await FindAsync(applicationId, childFolderId.Value);
            if (childNode == null) return null;
            // Same id-in-path test as the untyped overload, but limited to nodes whose Type equals
            // the given type ignoring case, and left unordered.
            return all
                .Where(x => x.Type.Equals(type, StringComparison.OrdinalIgnoreCase) && childNode.CompletePath != null && childNode.CompletePath.Contains(x.Id.ToString(), StringComparison.OrdinalIgnoreCase));
        }
        public virtual async Task<IEnumerable<NodeEntity>> GetDescendents(Guid applicationId,string type, Guid? parentNodeId)
        {
            if (parentNodeId == null) return null;
            var all = await ListAllAsync(applicationId);
            var parentNode = await FindAsync(applicationId,parentNodeId.Value);
            if (parentNode == null) return null;
            // Unlike the untyped overload, this matches the parent's whole CompletePath inside
            // each node's path, not just the parent's id. Example: with a parent path "r/p", a
            // node with path "r/p/c" matches, but a node whose path holds the parent's id after a
            // different prefix does not.
            return all.Where(x => x.Type.Equals(type, StringComparison.OrdinalIgnoreCase) && x.CompletePath != null && x.CompletePath.Contains(parentNode.CompletePath, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<NodeEntity> FindAsync(Guid applicationId, string type, Guid folderId)
        {
            var folders = await ListAllAsync(applicationId);
            // Type is compared with ==, which is ordinal and case-sensitive, unlike the
            // case-insensitive type checks in the typed ancestor and descendant methods.
            return folders.FirstOrDefault(x => x.Id == folderId && x.Type == type);
        }

        public virtual async Task<NodeEntity> FindAsync(Guid applicationId,Guid nodeId)
        {
            return await FindAsync(applicationId, nodeId,false);
        }

        public virtual async Task<NodeEntity> FindAsync(Guid applicationId,Guid nodeId,bool ignoreCache)
        {
            if (ignoreCache)
            {
                // This branch skips the cache and has no IsDeleted filter, so it can return a
                // deleted node that the cached branch would not find.
                return await _dbContext.VirtualFolders.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == nodeId);
            }
            else
            {
                var folders = await ListAllAsync(applicationId);
                return folders.FirstOrDefault(x => x.Id == nodeId);
            }
           
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId,Guid relatedObjectId)
        {
            // ParentId stays unset, so GetAllAsync takes its no-parent branch when GetRecursive is
            // false. The page size of 9999 bounds the single returned page.
            var query = new NodeQueryModel() { };
            query.RelatedObjectIds = new List<Guid>();
            query.RelatedObjectIds.Add(relatedObjectId);

            query.PageSize = 9999;
            var result = await this.GetAllAsync(applicationId, query);
            return result.Content;
        }

        public virtual async Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid actorId)
        {
            // The node is wrapped in a one-element array, and the first saved node is returned, or
            // null if the batch call returns nothing.
            return (await SaveAsync(applicationId,new NodeEntity[] { node }, actorId)).FirstOrDefault();
        }

        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid? actorId)
        {
            return await SaveAsync(applicationId, nodes, true, true, actorId);
        }
    }
}
