/*
 * Writes folder nodes for one application: it inserts or updates them, soft-deletes them, links a
 * folder to an outside object through a stored procedure, and carries path and ACL changes down to
 * descendants. SaveAsync overwrites every field of a node it finds and inserts any node it cannot
 * find. The patch form of UpdatePatchInfoAsync copies only the fields the caller supplied and
 * hands unknown ids to SaveAsync. A move, a rename or a new ACL queues a Hangfire job, and that
 * job walks the subtree level by level. Each level is written through UpdatePatchInfoAsync with
 * all propagation flags off, so the walk queues no further jobs. All writes go through the shared
 * _dbContext, and the application's cache is invalidated afterwards unless a caller turns that
 * off.
 */
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Common.ACL;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Utils;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Services.Cache;
using System.Data;
using Hangfire;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Entities.Extensions;

namespace GALREVAN.FileManagementService.Business
{
    public partial class NodeRepository : INodeRepository, IFolderRepository
    {
        /// <summary>
        /// Saves the node entities asynchronously.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="nodes">The nodes.</param>
        /// <param name="loopUpdateCompletePath">if set to <c>true</c> [loop update complete path].</param>
        /// <param name="refreshCache">if set to <c>true</c> [refresh cache].</param>
        /// <param name="actorId">The actor identifier.</param>
        /// <returns></returns>
        public async virtual Task<IEnumerable<NodeEntity>> SaveAsync(
            Guid applicationId,
            IEnumerable<NodeEntity> nodes,
            bool loopUpdateCompletePath,
            bool refreshCache,
            Guid? actorId)
        {
            // Set when an existing node gets a different non-null parent, and also by inserts.
            // With loopUpdateCompletePath, it makes an update queue the descendant path job.
            var reorder = false;

            var updated = new List<NodeEntity>();
            foreach (var node in nodes)
            {
                // Stays null for a node whose Id was empty, which sends that node to the insert
                // branch below.
                NodeEntity exist = null;
                // Update node
                if (node.Id == Guid.Empty)
                {
                    // An empty Id marks a new node. The Id is generated here, so the returned
                    // entity carries the key it was stored under.
                    node.Id = Guid.NewGuid();
                }
                else
                {
                    // The second lookup passes an extra true argument and runs only when the plain
                    // lookup misses. If both miss, the node is inserted with the Id the caller
                    // gave.
                    exist = await FindAsync(applicationId, node.Id);
                    if (exist == null)
                    {
                        exist = await FindAsync(applicationId, node.Id, true);
                    }
                }
                // The applicationId parameter always replaces whatever ApplicationId the incoming
                // node carried.
                node.ApplicationId = applicationId;
                if (exist != null)
                {
                    // This is a full replace, unlike the patch method: each copied field takes the
                    // incoming value even when it is null. For example, sending a node whose
                    // Description is null clears the stored description, so callers must send the
                    // whole node.
                    exist.ApplicationId = applicationId;
                    exist.NodeTypeObj = node.NodeTypeObj;
                    exist.StatusObj = node.StatusObj;
                    exist.Name = node.Name;
                    exist.Description = node.Description;
                    exist.SortOrder = node.SortOrder;
                    exist.CompletePath = node.CompletePath;
                    exist.CompleteName = node.CompleteName;
                    exist.ImageUrl = node.ImageUrl;
                    exist.MappedId = node.MappedId;
                    exist.MappedPath = node.MappedPath;

                    // Kiem tra su thay doi position
                    if (node.ParentId != null && node.ParentId != exist.ParentId)
                    {
                        // The parent changes only when a non-null, different ParentId arrives. A
                        // null ParentId keeps the stored parent, so this method cannot detach a
                        // node from its parent.
                        exist.ParentId = node.ParentId;
                        reorder = true;
                    }

                    exist.ObjectId = node.ObjectId;
                    exist.ObjectType = node.ObjectType;
                    exist.MetaContentType = node.MetaContentType;
                    exist.MetadataJson = node.MetadataJson;
                    exist.OwnerId = node.OwnerId;
                    exist.IsDeleted = node.IsDeleted;
                    exist.IsPublish = node.IsPublish;
                    exist.IsSearchable = node.IsSearchable;

                    exist.RelatedBaseCategory = node.RelatedBaseCategory;
                    exist.RelatedFondId = node.RelatedFondId;
                    exist.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
                    exist.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
                    exist.RelatedRecordId = node.RelatedRecordId;
                    exist.RelatedProjectId = node.RelatedProjectId;
                    exist.RelatedTaskId = node.RelatedTaskId;
                    exist.RelatedRespartnerId = node.RelatedRespartnerId;
                    exist.RelatedObject1 = node.RelatedObject1;
                    exist.RelatedObject1Type = node.RelatedObject1Type;
                    exist.RelatedObject2 = node.RelatedObject2;
                    exist.RelatedObject2Type = node.RelatedObject2Type;
                    exist.RelatedFileId = node.RelatedFileId;
                    exist.MetadataObj = node.MetadataObj;
                    exist.FileMetadataObject = node.FileMetadataObject;
                    exist.MetadataContentObj = node.MetadataContentObj;
                    exist.LabelsObjs = node.LabelsObjs;
                    exist.ACLObject = node.ACLObject;

                    // Update date
                    if (actorId != null)
                        exist.LastModifiedByUserId = actorId;
                    // DateTime.Now is local server time, not UTC. The same clock is used for every
                    // timestamp in this class.
                    exist.LastModifiedOnDate = DateTime.Now;
                    // Update only marks the tracked entity as modified. Nothing is written until
                    // the single SaveChangesAsync after the loop.
                    _dbContext.VirtualFolders.Update(exist);

                    // Recursive update children
                    if (reorder && loopUpdateCompletePath)
                    {
                        // Hangfire serializes the method arguments at Enqueue, so the job gets the
                        // node's values as they stand at this point. A null actor is passed as
                        // Guid.Empty, and the patch pass later stamps that as the modifying user
                        // on every descendant.
                        BackgroundJob.Enqueue(() =>
                            UpdateChildrenCompletePathJob(applicationId, exist, actorId ?? Guid.Empty));
                    }

                    updated.Add(exist);
                }
                else
                {
                    // Insert branch: the caller's own instance is tracked and returned, so the
                    // caller sees its Id, ApplicationId and timestamps filled in. OwnerId falls
                    // back to the actor only when the caller gave none.
                    exist = node;
                    // Update date
                    exist.OwnerId = exist.OwnerId ?? actorId;
                    // Creation and modification stamps are both set on insert. The user ids are
                    // written only when an actor is supplied.
                    if (actorId != null)
                        exist.CreatedByUserId = actorId;
                    exist.CreatedOnDate = DateTime.Now;
                    if (actorId != null)
                        exist.LastModifiedByUserId = actorId;
                    exist.LastModifiedOnDate = DateTime.Now;

                    _dbContext.VirtualFolders.Add(exist);

                    updated.Add(exist);

                    reorder = true;
                }
            }

            // One commit covers the whole batch, and EF wraps it in a transaction, so a failure
            // leaves none of the staged inserts or updates written.
            await _dbContext.SaveChangesAsync();

            // Callers that write many levels in a row pass false here and invalidate once at the
            // end.
            if (refreshCache)
                InvalidCache(applicationId);
            // The list follows the input order and holds the tracked entities: the found entity
            // for updates and the caller's instance for inserts.
            return updated;
        }

        /// <summary>
        /// Save (add/update) folder and auto fill current CompletePath and loop Children items.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="nodeId">The node identifier.</param>
        /// <param name="node">The node.</param>
        /// <param name="actorId">The actor identifier.</param>
        /// <returns></returns>
        public async virtual Task<NodeEntity> UpdatePatchInfoAsync(
            Guid applicationId,
            Guid nodeId,
            NodeEntity node,
            Guid actorId)
        {
            // The node Id from the route replaces any Id inside the body, and this mutates the
            // caller's object.
            node.Id = nodeId;
            // A one-element batch gives back one entity, either the patched existing node or the
            // node SaveAsync inserted.
            return (await UpdatePatchInfoAsync(applicationId, new[] { node }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// Save (add/update) folder and auto fill current CompletePath and loop Children items.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="nodes">The nodes.</param>
        /// <param name="actorId">The owner identifier.</param>
        /// <returns></returns>
        public async virtual Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(
            Guid applicationId,
            IEnumerable<NodeEntity> nodes,
            Guid actorId)
        {
            // Public entry point: children's ACLs are updated, descendant paths are recomputed and
            // the cache is invalidated.
            return await UpdatePatchInfoAsync(applicationId, nodes, true, true, true, actorId);
        }

        /// <summary>
        /// Update Patch Info.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="nodes">The nodes.</param>
        /// <param name="loopUpdateChildrenACL">if set to <c>true</c> [loop update children acl].</param>
        /// <param name="loopUpdateCompletePath">if set to <c>true</c> [loop update complete path].</param>
        /// <param name="refreshCache">if set to <c>true</c> [refresh cache].</param>
        /// <param name="actorId">The actor identifier.</param>
        /// <returns></returns>
        public async virtual Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(
            Guid applicationId,
            IEnumerable<NodeEntity> nodes,
            bool loopUpdateChildrenACL,
            bool loopUpdateCompletePath,
            bool refreshCache,
            Guid actorId)
        {
            // These flags are declared outside the loop and reset for each entry, so only an entry
            // that moves, is renamed or changes its ACL enqueues the matching background job.
            var reorder = false;
            var updateChildrenACL = false;

            var updated = new List<NodeEntity>();
            // Each closure calls BackgroundJob.Enqueue when invoked and returns the Hangfire job
            // id, which is discarded.
            var jobs = new List<Func<string>>();

            foreach (var node in nodes)
            {
                reorder = false;
                updateChildrenACL = false;
                // A node that neither lookup finds is inserted through SaveAsync, which commits on
                // its own, and is added to the returned list.
                var exist = await FindAsync(applicationId, node.Id);
                if (exist == null)
                    exist = await FindAsync(applicationId, node.Id, true);
                // SaveAsync shares _dbContext, so its commit also writes any updates already
                // staged by earlier entries in this batch.
                if (exist == null)
                {
                    //Add
                    updated.AddRange(await SaveAsync(applicationId, new[] { node }, loopUpdateCompletePath, refreshCache, actorId));
                    continue;
                }

                // On a move, RelatedObjectIdList is emptied and FillCompletePathInfo is run on
                // exist before the patch fields below are applied. An explicit CompletePath or
                // CompleteName in the patch therefore wins over the filled values.
                if (node.ParentId != null && node.ParentId != exist.ParentId)
                {
                    exist.RelatedObjectIdList = new List<string>();  // reset
                    exist.ParentId = node.ParentId;
                    reorder = true;
                    await FillCompletePathInfo(applicationId, exist);
                }
                // string.Equals is ordinal and case-sensitive, so renaming "Docs" to "docs" counts
                // as a rename and queues the path job. When the patch brings its own CompleteName,
                // the fill step is skipped because that value is applied below.
                if (node.Name != null && !node.Name.Equals(exist.Name))
                {
                    exist.Name = node.Name;
                    reorder = true;
                    if (node.CompleteName == null)
                    {
                        await FillCompletePathInfo(applicationId, exist);
                    }
                }
                // From here on, null means leave unchanged, so no field can be cleared to null
                // through a patch. Description, ImageUrl and the Mapped fields accept an empty
                // string, while fields checked with IsNullOrWhiteSpace ignore blank strings.
                if (node.CompletePath != null)
                    exist.CompletePath = node.CompletePath;
                if (node.CompleteName != null)
                    exist.CompleteName = node.CompleteName;
                if (node.Description != null)
                    exist.Description = node.Description;
                if (node.ImageUrl != null)
                    exist.ImageUrl = node.ImageUrl;
                if (node.MappedId != null)
                    exist.MappedId = node.MappedId;
                if (node.MappedPath != null)
                    exist.MappedPath = node.MappedPath;

                if (!string.IsNullOrWhiteSpace(node.MetaContentType))
                    exist.MetaContentType = node.MetaContentType;
                if (node.OwnerId != null)
                    exist.OwnerId = node.OwnerId;

                if (node.RelatedBaseCategory != null)
                    exist.RelatedBaseCategory = node.RelatedBaseCategory;
                if (node.RelatedFondId != null)
                    exist.RelatedFondId = node.RelatedFondId;
                if (node.RelatedArchiveTypeId != null)
                    exist.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
                if (node.RelatedRecordCollectionId != null)
                    exist.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
                if (node.RelatedRecordId != null)
                    exist.RelatedRecordId = node.RelatedRecordId;
                if (node.RelatedProjectId != null)
                    exist.RelatedProjectId = node.RelatedProjectId;
                if (node.RelatedTaskId != null)
                    exist.RelatedTaskId = node.RelatedTaskId;
                if (node.RelatedRespartnerId != null)
                    exist.RelatedRespartnerId = node.RelatedRespartnerId;

                if (node.RelatedObject1 != null)
                    exist.RelatedObject1 = node.RelatedObject1;
                if (!string.IsNullOrWhiteSpace(node.RelatedObject1Type))
                    exist.RelatedObject1Type = node.RelatedObject1Type;
                if (node.RelatedObject2 != null)
                    exist.RelatedObject2 = node.RelatedObject2;
                if (!string.IsNullOrWhiteSpace(node.RelatedObject2Type))
                    exist.RelatedObject2Type = node.RelatedObject2Type;

                if (node.ObjectId != null)
                    exist.ObjectId = node.ObjectId;
                if (!string.IsNullOrWhiteSpace(node.ObjectType))
                    exist.ObjectType = node.ObjectType;
                if (node.LabelsObjs != null)
                    exist.LabelsObjs = node.LabelsObjs;
                if (!string.IsNullOrWhiteSpace(node.LabelsJson))
                    exist.LabelsJson = node.LabelsJson;
                if (node.FileMetadata != null)
                    exist.FileMetadata = node.FileMetadata;
                if (node.MetadataObj != null)
                    exist.MetadataObj = node.MetadataObj;
                if (node.MetadataContentObj != null)
                    exist.MetadataContentObj = node.MetadataContentObj;

                // The ACL is replaced only when the incoming ACLObject has an item list. An
                // ACLObject whose ACLItems is null is ignored and queues no children job.
                if (node.ACLObject != null && node.ACLObject.ACLItems != null)
                {
                    exist.ACLObject = node.ACLObject;
                    if (loopUpdateChildrenACL)
                        updateChildrenACL = true;
                }
                //Fixed Null ACL
                if (exist.ACLObject == null)
                    exist.ACLObject = new ACLObject();
                // After this, the ACL that is saved and serialized into UpdateChildrenACLJob
                // always has an item list, even if it is empty.
                if (exist.ACLObject.ACLItems == null)
                    exist.ACLObject.ACLItems = new List<ACLItem>();

                if (node.RelatedRoleCodeObjects != null)
                    exist.RelatedRoleCode = node.RelatedRoleCode;
                if (!string.IsNullOrWhiteSpace(node.RelatedRoleCode))
                    exist.RelatedRoleCode = node.RelatedRoleCode;

                if (!string.IsNullOrWhiteSpace(node.ImageUrl))
                    exist.ImageUrl = node.ImageUrl;

                // These nullable flags let a patch set false on purpose, while null keeps the
                // stored value.
                if (node.IsPublish != null)
                    exist.IsPublish = node.IsPublish;
                if (node.IsSearchable != null)
                    exist.IsSearchable = node.IsSearchable;

                if (node.StatusObj != null)
                    exist.StatusObj = node.StatusObj;

                // Update date
                exist.LastModifiedOnDate = DateTime.Now;
                // actorId is not nullable here, so every patch records a modifying user.
                // Propagation started from SaveAsync without an actor records Guid.Empty.
                exist.LastModifiedByUserId = actorId;

                _dbContext.VirtualFolders.Update(exist);
                updated.Add(exist);

                // Update children ACL
                if (updateChildrenACL && loopUpdateChildrenACL)
                {
                    //Repackage ACL
                    jobs.Add(() => BackgroundJob.Enqueue(() =>
                        UpdateChildrenACLJob(applicationId, exist.Id, exist.ACLObject, actorId)));
                }

                // Recursive update children
                if (reorder && loopUpdateCompletePath)
                {
                    // exist is declared inside the loop, so each closure captures its own
                    // iteration's node. Hangfire serializes that node and its ACL when the closure
                    // runs after the commit.
                    jobs.Add(() => BackgroundJob.Enqueue(() =>
                        UpdateChildrenCompletePathJob(applicationId, exist, actorId)));
                }
            }

            // Updates from the whole batch commit together here, and their jobs are queued only
            // once the commit succeeded.
            await _dbContext.SaveChangesAsync();
            jobs.ForEach(job => job());

            if (refreshCache)
                InvalidCache(applicationId);
            return updated;
        }

        /// <summary>
        /// Updates the children complete path job.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="current">The current.</param>
        /// <param name="actorId">The owner identifier.</param>
        [DisableMultipleQueuedItemsFilter]
        public async virtual Task UpdateChildrenCompletePathJob(Guid applicationId, NodeEntity current, Guid actorId)
        {
            // A job queued with a null node does nothing, and it does not invalidate the cache
            // either.
            if (current == null)
                return;

            // The recursive walk writes with refreshCache off at every level, so the cache is
            // invalidated once, after the whole subtree is done.
            await UpdateChildrenCompletePath(applicationId, current, actorId);
            InvalidCache(applicationId);
        }

        /// <summary>
        /// Updates the children complete path.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="current">The current.</param>
        /// <param name="actorId">The actor identifier.</param>
        public async virtual Task UpdateChildrenCompletePath(Guid applicationId, NodeEntity current, Guid actorId)
        {
            if (current == null)
                return;
            // Only direct children are loaded here. Deeper levels are reached through the
            // recursion below, and it stops at nodes with no children.
            var children = await ListByParentAsync(applicationId, current.Id);
            if (children == null || !children.Any())
                return;
            // The extension call on the children list, given current, sets the CompletePath and
            // CompleteName values that the patches below copy.
            children.FillCompletePathInfo(current);

            // Each patch carries only Id and the two path fields. UpdatePatchInfoAsync therefore
            // changes just those fields, plus the modification stamp and the empty-ACL fill.
            var updatePatches = children.Select(x => new NodeEntity
            {
                Id = x.Id,
                CompletePath = x.CompletePath,
                CompleteName = x.CompleteName
            });
            // All flags are off, so this write queues no jobs and leaves the cache alone.
            // Recursion is driven here instead, and each level commits separately.
            await UpdatePatchInfoAsync(applicationId, updatePatches, false, false, false, actorId);
            // updatePatches is a deferred Select, so this loop builds fresh patch objects from the
            // already filled children. Example: moving A under B queues the job for A; the job
            // patches A's children, then passes each child patch as current so its new path seeds
            // the grandchildren.
            foreach (var item in updatePatches)
            {
                await UpdateChildrenCompletePath(applicationId, item, actorId);
            }
        }

        /// <summary>
        /// Updates the children ACL job.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="parentNodeId">The parent node identifier.</param>
        /// <param name="parentACL">The parent acl.</param>
        /// <param name="actorId">The actor identifier.</param>
        [DisableMultipleQueuedItemsFilter]
        public async virtual Task UpdateChildrenACLJob(Guid applicationId, Guid parentNodeId, ACLObject parentACL, Guid actorId)
        {
            // As with the path job, the cache is invalidated once after the full recursive ACL
            // walk.
            await UpdateChildrenACL(applicationId, parentNodeId, parentACL, actorId);
            InvalidCache(applicationId);
        }

        /// <summary>
        /// Update children ACL.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="parentNodeId">The parent node identifier.</param>
        /// <param name="parentACL">The parent acl.</param>
        /// <param name="actorId">The actor identifier.</param>
        public async virtual Task UpdateChildrenACL(Guid applicationId, Guid parentNodeId, ACLObject parentACL, Guid actorId)
        {
            // The parent is looked up only to confirm it exists and to take its Id; a miss ends
            // the walk at this branch.
            var current = await FindAsync(applicationId, parentNodeId);
            if (current == null)
                return;
            var children = await ListByParentAsync(applicationId, current.Id);
            if (children == null || !children.Any())
                return;

            // Each child's own ACL is combined with the parent's ACL, and that combined result
            // becomes the parent ACL for the next level.
            var updatePatches = children
                .Select(x => new NodeEntity
                {
                    Id = x.Id,
                    ACLObject = ACLUtils.CombineACLObject(x.ACLObject, parentACL),
                });
            // The patch carries only Id and ACLObject, and loopUpdateChildrenACL is false, so no
            // nested job is queued.
            await UpdatePatchInfoAsync(applicationId, updatePatches, false, false, false, actorId);
            foreach (var item in updatePatches)
            {
                // Passing the combined ACL down makes the combination build up level by level
                // toward the leaves.
                await UpdateChildrenACL(applicationId, item.Id, item.ACLObject, actorId);
            }
        }

        /// <summary>
        /// Deletes the node entity asynchronously.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="nodeId">The node identifier.</param>
        /// <param name="actorId">The actor identifier.</param>
        /// <returns></returns>
        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId, Guid actorId)
        {
            // Only the plain lookup is used, without the extra true argument that the save paths
            // fall back to. A miss raises NotFoundException with the code "NodeNotFound".
            var exist = await FindAsync(applicationId, nodeId);
            if (exist == null)
                throw new NotFoundException("NodeNotFound");

            // This is a soft delete: the row stays and only IsDeleted is set. Descendants are left
            // as they are.
            exist.IsDeleted = true;
            _dbContext.VirtualFolders.Update(exist);
            await _dbContext.SaveChangesAsync();

            InvalidCache(applicationId);
            return exist;
        }

        /// <summary>
        /// Sets the related folder.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <param name="folderId">The folder identifier.</param>
        /// <param name="actorId">The actor identifier.</param>
        /// <exception cref="System.ArgumentException">Cannot update folder.</exception>
        public async virtual Task<NodeEntity> SetRelatedFolder(Guid applicationId, string objectType, Guid objectId, Guid folderId, Guid actorId)
        {
            // The command is built on the context's own connection, so the stored procedure runs
            // alongside EF on that same connection.
            using (var command = _dbContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = "VirtualFolderSetRelatedObject";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@ObjectType", objectType));
                command.Parameters.Add(new SqlParameter("@ObjectId", objectId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));

                // The connection is opened through the context before executing, so EF manages its
                // lifetime.
                await _dbContext.Database.OpenConnectionAsync();

                var result = await command.ExecuteNonQueryAsync();
                // ExecuteNonQueryAsync reports the affected row count. Zero or a negative count
                // throws, and the cache is left untouched in that case.
                if (result <= 0)
                    throw new ArgumentException("Cannot update folder.");
            }

            InvalidCache(applicationId);
            // The folder is read back after the procedure and the cache invalidation, so the
            // caller gets its stored state. The result is null if the lookup misses.
            return await FindAsync(applicationId, folderId);
        }
    }
}
