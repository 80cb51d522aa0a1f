/*
 * Converts between stored MetadataEntity rows and MetaField descriptions in both directions, for
 * an application and node. The async methods take a metaContentType string. The synchronous
 * overloads instead take flags for content metadata and random ids, or a MetaClass.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.ModelFactories.Metadata
{
    public interface IMetadataFactory
    {
        Task<List<MetaField>> Create(Guid applicationId, string metaContentType, IEnumerable<MetadataEntity> metadataEntities);

        Task<List<MetadataEntity>> CreateMetadataContents(Guid applicationId, string metaContentType, Guid nodeId, IEnumerable<MetaField> metaFields);
        
        List<MetadataEntity> Create(Guid applicationId, Guid nodeId, IEnumerable<MetaField> metaFields, bool isMetadataContent);
        
        /// <summary>
        /// Overload that adds isRandomId, a flag the shorter overload omits.
        /// </summary>
        List<MetadataEntity> Create(Guid applicationId, Guid nodeId, IEnumerable<MetaField> metaFields, bool isMetadataContent, bool isRandomId);
        
        MetadataEntity Create(Guid applicationId, Guid nodeId, MetaField metadata, bool isMetadataContent);
        
        MetadataEntity Create(Guid applicationId, Guid nodeId, MetaField metadata, bool isMetadataContent, bool isRandomId);

        List<MetadataEntity> Create(Guid applicationId, Guid nodeId, MetaClass metaClass, IEnumerable<MetaField> metaFields);

        /// <summary>
        /// Reverse direction: turns entities back into MetaField values without needing application
        /// or node ids.
        /// </summary>
        List<MetaField> ConvertToMetaFields(IEnumerable<MetadataEntity> metadataEntities);

        MetaField ConvertToMetaField(MetadataEntity metadataEntity);
    }
}
