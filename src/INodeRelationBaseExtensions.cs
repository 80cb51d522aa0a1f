/*
 * Fills in the cross-references of an INodeRelationBase so that its owner (ObjectId plus
 * ObjectType) and its per-kind related-id slots agree. FillRelationInfo first copies ObjectId into
 * the slot named by ObjectType. It then collects the owner id and every set slot into
 * RelatedObjectIdList in a fixed order and drops duplicates. The last set slot in that order
 * decides the type used to fill a missing ObjectType, and the list's last id fills a missing
 * ObjectId. An ObjectId or ObjectType that already holds a value is never changed.
 */
using GALREVAN.FileManagementService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.FileManagementService.Business
{
    public static class INodeRelationBaseExtensions
    {
        /// <summary>
        /// These names are matched with String.Equals, an ordinal case-sensitive comparison, so an
        /// ObjectType of "fond" or "Fond " matches no constant and leaves every slot untouched.
        /// </summary>
        public const string ObjectTypeBaseCategory = "BaseCategory";
        public const string ObjectTypeFond = "Fond";
        public const string ObjectTypeArchiveType = "ArchiveType";
        public const string ObjectTypeRecordCollection = "RecordCollection";
        public const string ObjectTypeRecord = "Record";
        public const string ObjectTypeProject = "Project";
        public const string ObjectTypeTask = "Task";
        public const string ObjectTypeRespartner = "Respartner";
        public static void FillRelationInfo(this INodeRelationBase fileInfo)
        {
            //Init the relation Obj Id list
            if (fileInfo.RelatedObjectIdList == null || (fileInfo.RelatedObjectIdList.Count == 0))
            {
                // An empty list is also replaced, so a list the caller passes in is never appended
                // to. A list that already holds ids is kept and extended, each id kept once.
                fileInfo.RelatedObjectIdList = new List<string>();
            }

            // Starts as the caller's own type, so if no slot below holds a value, the fill at the
            // end writes this same value back. Each set slot below replaces it, leaving the type
            // of the last set slot.
            string fileRelatedObjectType = fileInfo.ObjectType;


            //Convert ObjectId to RelatedObjectId
            if (fileInfo.ObjectId.HasValue && !string.IsNullOrEmpty(fileInfo.ObjectType))
            {
                // The constants differ, so at most one of these checks matches. The match
                // overwrites whatever that slot held, so an earlier id in that slot never reaches
                // the list.
                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeBaseCategory))
                {
                    fileInfo.RelatedBaseCategory = fileInfo.ObjectId;
                }

                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeFond))
                {
                    fileInfo.RelatedFondId = fileInfo.ObjectId;
                }

                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeArchiveType))
                {
                    fileInfo.RelatedArchiveTypeId = fileInfo.ObjectId;
                }
                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeRecordCollection))
                {
                    fileInfo.RelatedRecordCollectionId = fileInfo.ObjectId;
                }
                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeRecord))
                {
                    fileInfo.RelatedRecordId = fileInfo.ObjectId;
                }
                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeProject))
                {
                    fileInfo.RelatedProjectId = fileInfo.ObjectId;
                }
                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeTask))
                {
                    fileInfo.RelatedTaskId = fileInfo.ObjectId;
                }
                if (fileInfo.ObjectType.Equals(INodeRelationBaseExtensions.ObjectTypeRespartner))
                {
                    fileInfo.RelatedRespartnerId = fileInfo.ObjectId;
                }
            }
            if (fileInfo.ObjectId.HasValue)
            {
                // Added even when ObjectType is empty or matches no constant, so an owner id with
                // no matching slot still appears in the list.
                fileInfo.RelatedObjectIdList.Add(fileInfo.ObjectId.ToString());
            }

            //Fill relation info based on RelatedObjectId: RelatedFondId, RelatedArchiveTypeId, RelatedRecordCollectionId, RelatedRecordId
            if (fileInfo.RelatedBaseCategory.HasValue)
            {
                // Slots are visited in this fixed order, and each set slot overwrites
                // fileRelatedObjectType, so the last one wins. For example, with no owner,
                // RelatedFondId F and RelatedTaskId T give the list [F, T] and the type Task.
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeBaseCategory;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedBaseCategory.ToString());
            }

            if (fileInfo.RelatedFondId.HasValue)
            {
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeFond;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedFondId.ToString());
            }

            if (fileInfo.RelatedArchiveTypeId.HasValue)
            {
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeArchiveType;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedArchiveTypeId.ToString());
            }
            if (fileInfo.RelatedRecordCollectionId.HasValue)
            {
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeRecordCollection;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedRecordCollectionId.ToString());
            }
            if (fileInfo.RelatedRecordId.HasValue)
            {
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeRecord;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedRecordId.ToString());
            }
            if (fileInfo.RelatedProjectId.HasValue)
            {
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeProject;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedProjectId.ToString());
            }

            if (fileInfo.RelatedTaskId.HasValue)
            {
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeTask;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedTaskId.ToString());
            }

            if (fileInfo.RelatedRespartnerId.HasValue)
            {
                fileRelatedObjectType = INodeRelationBaseExtensions.ObjectTypeRespartner;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedRespartnerId.ToString());
            }

            if (fileInfo.RelatedObject1.HasValue)
            {
                // The type comes from RelatedObject1Type and may be null or empty. If this is the
                // last set slot, that null or empty value is what ObjectType receives below.
                fileRelatedObjectType = fileInfo.RelatedObject1Type;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedObject1.ToString());
            }

            if (fileInfo.RelatedObject2.HasValue)
            {
                fileRelatedObjectType = fileInfo.RelatedObject2Type;
                fileInfo.RelatedObjectIdList.Add(fileInfo.RelatedObject2.ToString());
            }
            // The owner's id, added above and again by its slot, is kept once.
            fileInfo.RelatedObjectIdList = fileInfo.RelatedObjectIdList.Distinct().ToList();
            // Distinct keeps the first occurrence of each id in order. For example, owner G of
            // type Record with RelatedFondId F turns [G, F, G] into [G, F]. The count is zero only
            // when the list started null or empty and neither the owner nor any slot holds a
            // value.
            if (fileInfo.RelatedObjectIdList.Count > 0)
            {
                if (!fileInfo.ObjectId.HasValue)
                {
                    // ObjectId comes from the last id in the list, the slot whose type was kept
                    // above, so ObjectId and ObjectType name the same related object.
                    fileInfo.ObjectId = Guid.Parse(fileInfo.RelatedObjectIdList.Last());
                }
                // Only a null or empty ObjectType is filled. The value used can itself be null
                // when the caller's type was null and no slot was set.
                if (string.IsNullOrEmpty(fileInfo.ObjectType))
                {
                    fileInfo.ObjectType = fileRelatedObjectType;
                }
            }

        }
    }
}
