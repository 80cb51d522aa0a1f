/*
 * Works on node records in three ways: it fills a node's related-object fields, it builds a
 * response node's full path, name and code by walking its ancestors, and it reads one page of an
 * Entity Framework query. FillRelationInfo copies ObjectId into the typed slot named by ObjectType
 * and collects every filled slot into RelatedObjectIdList. It then fills ObjectId and ObjectType
 * back from that list when they are missing. Both paging helpers sort, then skip, then take; one
 * returns whole rows and the other only application ids and ids.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.FileManagementService.Business
{
    public static class NodeBaseExtensions
    {
        public static void FillRelationInfo(this INodeRelationBase nodeInfo)
        {
            // An existing non-empty list is kept and appended to; each id is kept once below.
            if (nodeInfo.RelatedObjectIdList == null || nodeInfo.RelatedObjectIdList.Count == 0)
            {
                nodeInfo.RelatedObjectIdList = new List<string>();
            }

            // objectType starts as the node's own type, and each filled slot checked below
            // overwrites it, so the last filled slot in that order wins.
            string objectType = nodeInfo.ObjectType;

            if (nodeInfo.ObjectId != null && !String.IsNullOrEmpty(nodeInfo.ObjectType))
            {
                // The type match is exact and case-sensitive, so at most one slot can match; an
                // unknown type leaves every slot as it was.
                if (nodeInfo.ObjectType.Equals("BaseCategory"))
                {
                    nodeInfo.RelatedBaseCategory = nodeInfo.ObjectId;
                }

                if (nodeInfo.ObjectType.Equals("Fond"))
                {
                    nodeInfo.RelatedFondId = nodeInfo.ObjectId;
                }

                if (nodeInfo.ObjectType.Equals("ArchiveType"))
                {
                    nodeInfo.RelatedArchiveTypeId = nodeInfo.ObjectId;
                }

                if (nodeInfo.ObjectType.Equals("filenet-record-collection"))
                {
                    nodeInfo.RelatedRecordCollectionId = nodeInfo.ObjectId;
                }

                if (nodeInfo.ObjectType.Equals("filenet-record"))
                {
                    nodeInfo.RelatedRecordId = nodeInfo.ObjectId;
                }

                if (nodeInfo.ObjectType.Equals("project-map"))
                {
                    nodeInfo.RelatedProjectId = nodeInfo.ObjectId;
                }

                if (nodeInfo.ObjectType.Equals("task-map"))
                {
                    nodeInfo.RelatedTaskId = nodeInfo.ObjectId;
                }
                if (nodeInfo.ObjectType.Equals("Respartner"))
                {
                    nodeInfo.RelatedRespartnerId = nodeInfo.ObjectId;
                }

            }

            // When ObjectId also filled a typed field above, the checks below add its id again;
            // the list is made distinct after them.
            if (nodeInfo.ObjectId is not null)
            {
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.ObjectId.ToString());
            }



            // Check tung truong 

            if (nodeInfo.RelatedBaseCategory != null)
            {
                objectType = "BaseCategory";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedBaseCategory.ToString());
            }

            if (nodeInfo.RelatedFondId != null)
            {
                objectType = "Fond";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedFondId.ToString());
            }

            if (nodeInfo.RelatedArchiveTypeId != null)
            {
                objectType = "ArchiveType";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedArchiveTypeId.ToString());
            }

            if (nodeInfo.RelatedRecordCollectionId != null)
            {
                objectType = "filenet-record-collection";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedRecordCollectionId.ToString());
            }

            if (nodeInfo.RelatedRecordId != null)
            {
                objectType = "filenet-record";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedRecordId.ToString());
            }

            if (nodeInfo.RelatedProjectId != null)
            {
                objectType = "project-map";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedProjectId.ToString());
            }

            if (nodeInfo.RelatedTaskId != null)
            {
                objectType = "task-map";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedTaskId.ToString());
            }

            if (nodeInfo.RelatedRespartnerId != null)
            {
                objectType = "Respartner";
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedRespartnerId.ToString());
            }

            // The two generic slots carry their own type names, which become objectType as they
            // stand, even when null.
            if (nodeInfo.RelatedObject1 != null)
            {
                objectType = nodeInfo.RelatedObject1Type;
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedObject1.ToString());
            }

            if (nodeInfo.RelatedObject2 != null)
            {
                objectType = nodeInfo.RelatedObject2Type;
                nodeInfo.RelatedObjectIdList.Add(nodeInfo.RelatedObject2.ToString());
            }

            // Fill Info
            nodeInfo.RelatedObjectIdList = nodeInfo.RelatedObjectIdList.Distinct().ToList();

            // Example: with no ObjectId or ObjectType, RelatedProjectId P and RelatedTaskId T give
            // the list [P, T], ObjectId T and ObjectType "task-map". With ObjectType "Fond",
            // ObjectId X and RelatedTaskId T, RelatedFondId becomes X and the list [X, T], while
            // ObjectId and ObjectType stay as they were.
            if (nodeInfo.RelatedObjectIdList.Count > 0)
            {
                // Without ObjectId the last related id is taken, the one whose slot set objectType
                // above, so ObjectId and ObjectType name the same object; it must be a Guid string.
                if (nodeInfo.ObjectId is null)
                {
                    nodeInfo.ObjectId = System.Guid.Parse(nodeInfo.RelatedObjectIdList.Last());
                }
                // When only entries already in the list exist and no slot is filled, objectType
                // still holds the node's own empty type, so ObjectType stays empty.
                if (String.IsNullOrEmpty(nodeInfo.ObjectType))
                {
                    nodeInfo.ObjectType = objectType;
                }
            }
        }

        
        /// <summary>
        /// Each ancestor is prefixed in turn by following ParentId through the given collection
        /// until no match is found, so a gap in the chain ends the path there. Example: root R,
        /// then A with ParentId R, and node N with ParentId A give "R/A/N". A null ancestor Name or
        /// Code adds an empty segment, leaving a bare "/" in its place.
        /// </summary>
        public static void FillCompletePathByAncestors(this NodeFullResponseModel current, IEnumerable<NodeEntity> ancestors)
        {
            current.CompletePath = current.Id.ToString();
            current.CompleteName = current.Name;
            current.CompleteCode = current.Code;
            if (ancestors is null)
            {
                return;
            }
            var parent = ancestors.FirstOrDefault(x => x.Id == current.ParentId);

            while (parent is not null)
            {
                current.CompletePath = $"{parent.Id}/{current.CompletePath}";
                current.CompleteName = parent.Name + "/" + current.CompleteName;
                current.CompleteCode = parent.Code + "/" + current.CompleteCode;
                parent = ancestors.FirstOrDefault(x => x.Id == parent.ParentId);   // Get Grand parent
            }
        }

        /// <summary>
        /// Applies the optional sort, takes one page and runs the query through ToListAsync;
        /// without a sort expression the rows come in whatever order the database returns them.
        /// </summary>
        public static async Task<IEnumerable<T>> ListAllAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sortExpression) where T : class
        {
            if (!String.IsNullOrWhiteSpace(sortExpression))
            {
                query = query.ApplySorting(sortExpression);
            }

            // Pages count from 1, so page 3 of size 20 skips 40 rows and takes the next 20.
            int start = (currentPage - 1) * pageSize;
            return await query.Skip(start).Take(pageSize).ToListAsync();
        }

        /// <summary>
        /// Pages the same way as ListAllAsync, but cuts each row down to its application id and id,
        /// so the result carries only these two values per row.
        /// </summary>
        public static async Task<IEnumerable<BaseIdEntity>> ListIdsAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sortExpression) where T : BaseEntity, IIdEntity
        {
            if (!String.IsNullOrWhiteSpace(sortExpression))
            {
                query = query.ApplySorting(sortExpression);
            }

            int start = (currentPage - 1) * pageSize;
            return await query.Skip(start).Take(pageSize).Select(x => new BaseIdEntity()
            {
                ApplicationId = x.ApplicationId,
                Id = x.Id
            }).ToListAsync();
        }
    }
}
