using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Contract for reading and writing the descriptive attributes attached to a node. Every call
    /// is scoped by an application id, so the same node id under another application is a different
    /// lookup.
    /// </summary>
    public interface IMetadataService
    {
        /// <summary>
        /// These constants are message keys, not display text; the key string differs from the
        /// constant name, so callers must match on the value.
        /// </summary>
        public const string Message_ApplicationIdNotEmpty = "Message_ApplicationIdCantBeEmpty";
        public const string Message_NodeIdNotEmpty = "Message_NodeIdCantBeEmpty";
        public const string Message_MetadataNotFound = "Message_MetadataNotFound";
        /// <summary>
        /// Key reported when a field name is null or empty on the field-name lookups below.
        /// </summary>
        public const string Message_MetaFieldNameNotNullOrEmpty = "Message_MetaFieldNameNotNullOrEmpty";        

        /// <summary>
        /// Get metadata by node-id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<IEnumerable<MetadataEntity>> ListByParentAsync(Guid applicationId, Guid nodeId);

        /// <summary>
        /// list all metadata by query model
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, MetadataQuery model);

        /// <summary>
        /// Find all metadata of a node (include metadata column and metadata content)
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, Guid nodeId, bool isMetadataContent);

        /// <summary>
        /// Get list nodeids by metadata
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<IEnumerable<Guid>> ListNodeIdsAsync(Guid applicationId, MetadataQuery model);

        #region Add metadata
        /// <summary>
        /// Add metadata
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="metadataEntity"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<MetadataEntity> AddAsync(Guid applicationId, Guid nodeId, MetadataEntity metadataEntity, RequestUser actor);
        /// <summary>
        /// Same as the overload above, with isMetadataContent choosing whether the entity is
        /// treated as metadata content or as a plain metadata column.
        /// </summary>
        Task<MetadataEntity> AddAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, MetadataEntity metadataEntity, RequestUser actor);

        /// <summary>
        /// Add metadata
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="metadataEntities"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor);
        /// <summary>
        /// Batch form of the add; isMetadataContent applies to every entity in the sequence, so
        /// mixed kinds need separate calls.
        /// </summary>
        Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor);

        /// <summary>
        /// Adds one entity to each node in nodeIds; the result is a sequence because each target
        /// node gets its own entity.
        /// </summary>
        Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool isMetadataContent, MetadataEntity metadataEntity, RequestUser actor);
        /// <summary>
        /// Adds every entity to every node, so the result can hold up to nodeIds count times
        /// entities count items, for example 3 nodes and 2 entities give 6.
        /// </summary>
        Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor);
        #endregion

        #region Save metadata
        /// <summary>
        /// save metadata
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="metadataEntity"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<MetadataEntity> SaveAsync(Guid applicationId, Guid nodeId, MetadataEntity metadataEntity, RequestUser actor);
        /// <summary>
        /// Save variant with isMetadataContent, which selects between metadata content and metadata
        /// columns as in the add overloads.
        /// </summary>
        Task<MetadataEntity> SaveAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, MetadataEntity metadataEntity, RequestUser actor);

        /// <summary>
        /// save metadata
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="metadataEntities"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor);
        /// <summary>
        /// Batch save for one node; isMetadataContent applies to the whole sequence.
        /// </summary>
        Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor);

        /// <summary>
        /// Save with no node id argument, so the target node of each entity has to come from the
        /// entity itself.
        /// </summary>
        Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor);
        #endregion

        /// <summary>
        /// Listing metadatacontent by fields
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="fieldNames"></param>
        /// <returns></returns>
        Task<IEnumerable<MetadataEntity>> ListMetadataContentByFieldNamesAsync(Guid applicationId, Guid nodeId, IEnumerable<string> fieldNames);

        /// <summary>
        /// Find metadata content by field name
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        Task<MetadataEntity> FindMetadataContentByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName);

        /// <summary>
        /// Find metadata by field name
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="nodeId"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        Task<MetadataEntity> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName);
        /// <summary>
        /// Overload of the lookup above, where isMetadataContent selects whether the field name is
        /// searched among content or among columns.
        /// </summary>
        Task<MetadataEntity> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName, bool isMetadataContent);

    }
}
