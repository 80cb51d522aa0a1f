/*
 * Loads file-management nodes together with their metadata and ACL entries using raw SQL run
 * through Dapper, for callers that bypass the cache. Each query batch returns three result sets in
 * a fixed order: node rows, then metadata rows, then ACL rows. BuildNodeEntities matches the
 * metadata and ACL rows to each node by NodeId and attaches them as metadata field lists and an
 * ACLObject. The two find methods run on the EF context's connection and skip deleted nodes, while
 * the list method gets its connection from GetConnection.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.DB.Databases;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.StorageProviders.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Overrides the uncached lookups so that one round trip fetches a node and its related rows,
    /// instead of loading them separately.
    /// </summary>
    public class NodeV25Repository : DirectQueryNodeRepository
    {
        public NodeV25Repository(FileMngDataContext dbContext, ICacheService cacheService, IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository, IMetadataContentRepository metadataContentRepository, IFileRepository fileRepository, IDbConnectionStringResolver dbConnectionStringResolver)
            : base(dbContext, cacheService, aclItemRepository, metadataRepository, metadataContentRepository, fileRepository, dbConnectionStringResolver)
        { }

        /// <summary>
        /// Returns the live node with this id in the application, or null when none matches.
        /// </summary>
        protected override async Task<NodeEntity> FindWithoutCacheAsync(Guid applicationId, Guid nodeId)
        {
            string sql = $@"
SELECT {BuildSelectAllColumns()}
FROM {NodeEntityTableName}
WHERE 
    [{nameof(NodeEntity.ApplicationId)}] = @applicationId AND 
    [{nameof(NodeEntity.Id)}] = @nodeId AND 
    [{nameof(NodeBase.IsDeleted)}]=0";

            // The appended metadata and ACL selects reuse the @applicationId and @nodeId
            // parameters, so one anonymous parameter object serves all three statements.
            sql += BuildQueryMetadataAndAcl();

            var connection = _dbContext.Database.GetDbConnection();
            connection.OpenConnectionIfNeeded();
            var result = await connection.QueryMultipleAsync(sql, new { applicationId, nodeId });

            // C# evaluates arguments left to right, so the three Read calls consume the result
            // sets in the same order as the SELECTs. Reordering these arguments would try to map
            // rows to the wrong type.
            return BuildNodeEntities(
                      result.Read<NodeEntity>(),
                      result.Read<MetadataEntity>(),
                      result.Read<ACLItemEntity>()
                  ).FirstOrDefault();
        }     

        /// <summary>
        /// Finds a live node by its code and returns it with its metadata and ACL items, or null
        /// when none matches.
        /// </summary>
        protected override async Task<NodeEntity> FindWithoutCacheAsync(Guid applicationId, string code)
        {
            string sql = $@"
SELECT {BuildSelectAllColumns()}
FROM {NodeEntityTableName}
WHERE 
    [{nameof(NodeEntity.ApplicationId)}] = @applicationId AND 
    [{nameof(NodeEntity.Code)}]=@code AND 
    [{nameof(NodeBase.IsDeleted)}]=0";

            // The metadata and ACL selects filter on @nodeId, which is taken here from the node
            // found by its code.
            sql += $@"
DECLARE @nodeId uniqueidentifier = (SELECT TOP (1) [{nameof(NodeEntity.Id)}] FROM {NodeEntityTableName} WHERE [{nameof(NodeEntity.ApplicationId)}] = @applicationId AND [{nameof(NodeEntity.Code)}]=@code AND [{nameof(NodeBase.IsDeleted)}]=0)";
            // When no node has this code, @nodeId stays NULL, so under default SQL Server null
            // handling the "[NodeId] = @nodeId" filters match no rows.
            sql += BuildQueryMetadataAndAcl();
            var connection = _dbContext.Database.GetDbConnection();
            connection.OpenConnectionIfNeeded();
            var result = await connection.QueryMultipleAsync(sql, new { applicationId, code });

            return BuildNodeEntities(
                      result.Read<NodeEntity>(),
                      result.Read<MetadataEntity>(),
                      result.Read<ACLItemEntity>()
                  )?.FirstOrDefault();
        }

        protected override async Task<IEnumerable<NodeEntity>> ListByIdsWithoutCacheAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            // Unlike the find methods, this uses GetConnection rather than the EF context's
            // connection.
            var connection = GetConnection(applicationId);
            string sql = $@"
SELECT {BuildSelectAllColumns()}
FROM {NodeEntityTableName}
WHERE [{nameof(NodeEntity.ApplicationId)}] = @applicationId AND [{nameof(NodeEntity.Id)}] IN @nodeIds

SELECT *
FROM [MetadataEntities]
WHERE [{nameof(NodeEntity.ApplicationId)}] = @applicationId AND [{nameof(MetadataBaseEntity.NodeId)}] IN @nodeIds 

SELECT *
FROM [ACLItemEntities]
WHERE [{nameof(NodeEntity.ApplicationId)}] = @applicationId AND [{nameof(ACLItemEntity.NodeId)}] IN @nodeIds 
";
            // Dapper expands "IN @nodeIds" into one parameter per id in the sequence.
            var result = await connection.QueryMultipleAsync(sql, new { applicationId, nodeIds });

            return BuildNodeEntities(
                      result.Read<NodeEntity>(),
                      result.Read<MetadataEntity>(),
                      result.Read<ACLItemEntity>()
                  );
        }

        /// <summary>
        /// Attaches related data to each node in place and returns the same sequence. The changes
        /// stick because Dapper's Read buffers its rows into a list by default.
        /// </summary>
        private IEnumerable<NodeEntity> BuildNodeEntities(IEnumerable<NodeEntity> nodes, IEnumerable<MetadataEntity> metadataEntities, IEnumerable<ACLItemEntity> aclItemEntities)
        {
            foreach (var node in nodes)
            {
                // Every node scans the whole metadata set twice, once for content fields and once
                // for ordinary fields. For example, a node with three metadata rows, one flagged
                // IsMetadataContent, ends up with one entry in MetadataContentObj and two in
                // MetadataObj.
                node.MetadataContentObj = ConvertMetadataEntity(metadataEntities, node.Id, true).ToList();
                node.MetadataObj = ConvertMetadataEntity(metadataEntities, node.Id, false).ToList();
                // The ACLObject's ObjectId is the node id in string form. Its items are only the
                // ACL rows whose NodeId equals this node's id.
                node.ACLObject = new Framework.Entities.ACLObject
                {
                    ObjectId = node.Id.ToString(),
                    ACLItems = ConvertACLItemEntity(aclItemEntities, node.Id).ToList()
                };
            }
            return nodes;
        }

        /// <summary>
        /// Yields ACL items lazily. The caller's ToList forces the filter to run once per node.
        /// </summary>
        private IEnumerable<ACLItem> ConvertACLItemEntity(IEnumerable<ACLItemEntity> aclItemEntities, Guid nodeId)
        {
            foreach (var item in aclItemEntities)
            {
                if (item.NodeId == nodeId)
                    yield return new ACLItem
                    {
                        AccessType = item.AccessType,
                        ObjectCode = item.ObjectCode,
                        ObjectId = item.ObjectId,
                        ObjectName = item.ObjectName,
                        ObjectType = item.ObjectType,
                    };
            }
        }

        /// <summary>
        /// Copies matching metadata rows into MetaField objects. A row must match both the node id
        /// and the content flag, so each row lands in exactly one of the node's two lists.
        /// </summary>
        private IEnumerable<MetaField> ConvertMetadataEntity(IEnumerable<MetadataEntity> metadataEntities, Guid id, bool isMetadataContent)
        {
            foreach (var item in metadataEntities)
            {
                if (item.IsMetadataContent == isMetadataContent && item.NodeId == id)
                {
                    // The entity's MetaFieldName becomes MetaField.FieldName; every other property
                    // is copied under the same name.
                    yield return new MetaField
                    {
                        Id = item.Id,
                        AllowNulls = item.AllowNulls,
                        AllowSearch = item.AllowSearch,
                        AllowToModify = item.AllowToModify,
                        AllowToView = item.AllowToView,
                        DefaultValue = item.DefaultValue,
                        DisplayName = item.DisplayName,
                        FieldName = item.MetaFieldName,
                        FieldType = item.FieldType,
                        FieldValues = item.FieldValues,
                        FieldValueTexts = item.FieldValueTexts,
                        FieldSelectionValues = item.FieldSelectionValues,
                        IsMultipleLanguage = item.IsMultipleLanguage,
                        FieldDisplayName = item.FieldDisplayName,
                        FieldValueType = item.FieldValueType,
                        ParentId = item.ParentId,
                        RelatedFieldNames = item.RelatedFieldNames,
                        SortOrder = item.SortOrder
                    };
                }
            }
        }

        private string BuildQueryMetadataAndAcl()
        {
            return @"

SELECT *
FROM [MetadataEntities]
WHERE 
    [ApplicationId] = @applicationId AND 
    [NodeId] = @nodeId 

SELECT *
FROM [ACLItemEntities]
WHERE 
    [ApplicationId] = @applicationId AND 
    [NodeId] = @nodeId 
";           
           }

        /// <summary>
        /// Dapper maps result columns to NodeEntity properties by name. A property left out of this
        /// list keeps its default value on loaded nodes, so new persisted columns must be added
        /// here.
        /// </summary>
        protected override string BuildSelectAllColumns()
        {
            return @"[Id]
,[ApplicationId]
,[Type]
,[Code]
,[Name]
,[ParentId]
,[Description]
,[SortOrder]
,[Status]
,[Content]
,[ImageUrl]
,[MappedId]
,[MappedPath]
,[MetaContentType]
,[IsPublish]
,[PublishOnDate]
,[PublishStartDate]
,[PublishEndDate]
,[NodeType]
,[OwnerId]
,[ObjectId]
,[ObjectType]
,[RelatedObjectIds]
,[RelatedRoleCode]
,[LabelsJson]
,[IsSearchable]
,[RelatedFileId]
,[FileMetadata]
,[CompleteCode]
,[CompleteName]
,[CompletePath]
,[MappedInfoJson]
,[c_left]
,[c_right]
,[c_level]
,[IsDeleted]
,[CreatedByUserId]
,[LastModifiedByUserId]
,[LastModifiedOnDate]
,[CreatedOnDate]
,[WorkflowState]
,[WorkflowStatus]";
        }
    }
}
