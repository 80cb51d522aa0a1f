/*
 * Declares the contracts of the file-management business layer: repositories for metadata, ACL
 * items and file records, a file service over them, URL generation from file tokens, upload hooks
 * and file validation. Nearly every operation takes an applicationId Guid as its first argument,
 * so each call is scoped to one application. IFileService mirrors many IFileRepository operations
 * but takes a RequestUser where the repository takes a Guid actorId. IFileService also works with
 * IFormFile and IActionResult for content.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.FileManagementService.Business.Token;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.DB.SeedWork;
using GALREVAN.Framework.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Metadata rows are addressed by application and node Guid. Several overloads add an
    /// isMetadataContent flag, which is nullable only on DeleteMetadataByNodeAsync, so a delete can
    /// pass null where the other overloads require a value.
    /// </summary>
    public interface IMetadataRepository : IRepository<MetadataEntity>
    {
        Task<IEnumerable<MetadataEntity>> ListByParentAsync(Guid applicationId, Guid nodeId);
        Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, MetadataQuery model);
        /// <summary>
        /// Returns only node Guids rather than entities, matching the Guid-list results of the ACL
        /// repository so the two can be combined.
        /// </summary>
        Task<IEnumerable<Guid>> ListNodeIdsAsync(Guid applicationId, MetadataQuery model);
        Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, Guid nodeId, bool isMetadataContent);

        Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId,
            IEnumerable<MetadataEntity> metadataEntities);

        Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId, bool isMetadataContent,
            IEnumerable<MetadataEntity> metadataEntities);

        Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities);

        /// <summary>
        /// Takes the caller's open connection and transaction and returns only Task, so this save
        /// can run inside a transaction the caller commits or rolls back.
        /// </summary>
        Task SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities, System.Data.IDbConnection connection,
            System.Data.IDbTransaction trans);

        Task<IEnumerable<MetadataEntity>> DeleteMetadataByNodeAsync(Guid applicationId, IEnumerable<Guid> nodeIds,
            bool? isMetadataContent);

        Task<IEnumerable<MetadataEntity>> DeleteMetadataByNodeAsync(Guid applicationId, IEnumerable<Guid> nodeIds);

        /// <summary>
        /// Transactional form of the node delete, taking the same connection and transaction pair
        /// as the transactional SaveAsync above.
        /// </summary>
        Task<IEnumerable<MetadataEntity>> DeleteMetadataByNodeAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool? isMetadataContent, System.Data.IDbConnection connection, System.Data.IDbTransaction trans);

        /// <summary>
        /// Takes several field names at once and returns a sequence, while the Find methods below
        /// return a single entity for one field name.
        /// </summary>
        Task<IEnumerable<MetadataEntity>> ListMetadataContentByFieldNamesAsync(Guid applicationId, Guid nodeId,
            IEnumerable<string> fieldNames);

        Task<MetadataEntity> FindMetadataContentByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName);

        Task<MetadataEntity> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName);

        Task<MetadataEntity> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName,
            bool isMetadataContent);
    }

    /// <summary>
    /// ACL items are kept per node. The query methods return either full items or only node Guids,
    /// and the viewable, editable and manage lookups match on separate sequences of user
    /// identifiers and role names.
    /// </summary>
    public interface IACLItemRepository : IRepository<ACLItemEntity>
    {
        Task<IEnumerable<ACLItemEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId);
        Task<IEnumerable<ACLItemEntity>> ListAllAsync(Guid applicationId, AclQueryModel model);
        Task<IEnumerable<Guid>> ListNodeIdsAsync(Guid applicationId, AclQueryModel model);

        /// <summary>
        /// Returns a query string instead of results. Its conditionParameters dictionary has the
        /// same type as the one taken by the four-argument ListViewableNodeIdsAsync, so both can be
        /// given the same parameter values.
        /// </summary>
        string BuildListViewableNodesQueryString(Guid applicationId, IEnumerable<string> queryUsers,
            IEnumerable<string> queryRoles, Dictionary<string, object> conditionParameters);

        Task<IEnumerable<Guid>> ListViewableNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers,
            IEnumerable<string> queryRoles);

        Task<IEnumerable<Guid>> ListViewableNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers,
            IEnumerable<string> queryRoles, Dictionary<string, object> conditionParameters);

        Task<IEnumerable<Guid>> ListEditableNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers,
            IEnumerable<string> queryRoles);

        Task<IEnumerable<Guid>> ListManageNodeIdsAsync(Guid applicationId, IEnumerable<string> queryUsers,
            IEnumerable<string> queryRoles);

        /// <summary>
        /// The plain SaveAsync takes only items, and the second overload adds a nodeId.
        /// CreateOrUpdateAsync below has the same item-only shape.
        /// </summary>
        Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, IEnumerable<ACLItemEntity> aclItems);

        Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, Guid nodeId,
            IEnumerable<ACLItemEntity> aclItems);

        Task<IEnumerable<ACLItemEntity>> CreateOrUpdateAsync(Guid applicationId, IEnumerable<ACLItemEntity> aclItems);

        /// <summary>
        /// Returns only Task, whereas the metadata node deletes return a sequence of
        /// MetadataEntity.
        /// </summary>
        Task DeleteByNodesAsync(Guid applicationId, IEnumerable<Guid> nodeIds);
    }

    /// <summary>
    /// Unlike the metadata and ACL repositories, this one does not extend IRepository of T, so
    /// every file operation is declared here. Its write methods take the acting user's Guid rather
    /// than a RequestUser.
    /// </summary>
    public interface IFileRepository
    {
        Task<FileEntity> FindAsync(Guid applicationId, Guid id);
        Task<FileEntity> FindByNameAsync(Guid applicationId, Guid parentId, string name);
        Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel queryModel);
        /// <summary>
        /// The only repository query here without an applicationId argument.
        /// </summary>
        Task<Pagination<FileEntity>> GetAllAsync(FileQueryModel queryModel);
        Task<IEnumerable<FileEntity>> ListByLabelsdAsync(Guid applicationId, IEnumerable<string> labels, RequestUser actor);
        Task<IEnumerable<FileEntity>> ListBySharedAsync(Guid applicationId, RequestUser actor);
        Task<IEnumerable<FileEntity>> ListByOwnerAsync(Guid applicationId, Guid userId);

        [Obsolete("This method wasn't used anymore. Use GetAllAsync method instead.")]
        Task<IEnumerable<FileEntity>> ListByObjectAsync(Guid applicationId, Guid objectId);
        /// <summary>
        /// parentId is nullable here, while IFileService.ListFilesByParentAsync takes a non-null
        /// Guid.
        /// </summary>
        Task<IEnumerable<FileEntity>> ListByParentAsync(Guid applicationId, Guid? parentId);
        Task<IEnumerable<FileEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> fileIds, FileQueryModel model);
        Task<IEnumerable<FileEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> fileIds);

        Task<IEnumerable<FileEntity>> ListAllAsync(Guid applicationId, FileQueryModel queryModel, RequestUser actor);
        Task<IEnumerable<LabelsObj>> ListLabelsByUserAsync(Guid applicationId, Guid userId);
        Task<FileEntity> CreateAsync(Guid applicationId, FileEntity obj, Guid actorId);
        Task<FileEntity> UpdateAsync(Guid applicationId, FileEntity obj, Guid actorId);
        /// <summary>
        /// The single form names its target by fileId separately from the entity, while the batch
        /// form below takes only the entities.
        /// </summary>
        Task<FileEntity> PatchUpdateAsync(Guid applicationId, Guid fileId, FileEntity fileEntity, Guid actorId);
        Task<IEnumerable<FileEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<FileEntity> files, Guid actorId);
        Task<IEnumerable<FileEntity>> AddRelationsAsync(Guid applicationId, IEnumerable<FileObjectsRelation> fileRelations, Guid actorId);
        Task<FileEntity> DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Takes an array of ids and returns Guids, whereas DeleteAsync returns the FileEntity.
        /// </summary>
        Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, Guid[] id);
    }

    /// <summary>
    /// Service-level file operations. RequestUser replaces the repository's Guid actorId, content
    /// is read through IActionResult, and content is written from IFormFile.
    /// </summary>
    public interface IFileService
    {
        Task<FileEntity> FindAsync(Guid applicationId, Guid id);
        Task<FileEntity> FindByNameAsync(Guid applicationId, Guid parentId, string name);
        Task<IEnumerable<FileEntity>> ListFilesByOwnerAsync(Guid applicationId, Guid ownerId);
        Task<IEnumerable<FileEntity>> ListFilesByRelatedObjectAsync(Guid applicationId, Guid relatedObjectId, FileQueryModel model);

        /// <summary>
        /// Marked obsolete, as its attribute message says, in favour of the overload above that
        /// adds a FileQueryModel.
        /// </summary>
        [Obsolete("Hàm này không tối ưu hiệu suất. Hãy sử dụng hàm ListFilesByRelatedObjectAsync và thêm tham số FileQueryModel.")]
        Task<IEnumerable<FileEntity>> ListFilesByRelatedObjectAsync(Guid applicationId, Guid relatedObjectId);
        /// <summary>
        /// Takes no applicationId, unlike its two siblings.
        /// </summary>
        Task<IEnumerable<FileEntity>> ListFilesByRelatedObjectAsync(Guid relatedObjectId);
        Task<Pagination<FileEntity>> GetFilesByRelatedObjectAsync(Guid applicationId, Guid relatedObjectId);
        Task<IEnumerable<FileEntity>> ListFilesByParentAsync(Guid applicationId, Guid parentId);

        Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel queryModel);
        Task<IEnumerable<FileEntity>> ListAllAsync(Guid applicationId, FileQueryModel queryModel);
        Task<IEnumerable<FileEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> fileIds);

        /// <summary>
        /// One overload takes an id and the other an already held FileEntity, and both return an
        /// IActionResult instead of raw bytes.
        /// </summary>
        Task<IActionResult> GetFileContentAsync(Guid applicationId, Guid id);
        Task<IActionResult> GetFileContentAsync(FileEntity fileInfo);
        Task<FileEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, Guid[] ids);
        /// <summary>
        /// Has the same signature as FileUploadService.UploadAsync, which stores the content and
        /// fills FileUrl and StorageProvider on the entity without creating a record. CreateAsync
        /// below shares this parameter list.
        /// </summary>
        Task<FileEntity> UploadAsync(Guid applicationId, FileEntity fileInfo, IFormFile fileContent, RequestUser actor);
        Task<FileEntity> CreateAsync(Guid applicationId, FileEntity fileInfo, IFormFile fileContent, RequestUser actor);
        Task<FileEntity> UpdateAsync(Guid applicationId, Guid id, FileEntity fileInfo, RequestUser actor);
        Task<FileEntity> PatchUpdateAsync(Guid applicationId, Guid fileId, FileEntity fileInfo, RequestUser actor);
        Task<IEnumerable<FileEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<FileEntity> files, RequestUser actor);
        Task<IEnumerable<FileEntity>> AddRelationsAsync(Guid applicationId, IEnumerable<FileObjectsRelation> fileRelations, RequestUser actor);
        /// <summary>
        /// Sits beside AddRelationsAsync with the same parameters and takes the FileObjectsRelation
        /// items as a sequence.
        /// </summary>
        Task <IEnumerable<FileEntity>> UpdateRelationsAsync(Guid applicationId, IEnumerable<FileObjectsRelation> fileRelations, RequestUser actor);
        /// <summary>
        /// Returns a MemoryStream, so an export is held in memory in full before the caller
        /// receives it.
        /// </summary>
        Task<MemoryStream> GetFolderFileManagementAsync(
            Guid applicationId,
            Models.ExportFolderQueryModel exportFolderQuery,
            RequestUser actor);
    }

    /// <summary>
    /// The three GenerateUrl forms start from a FileEntity, from a TokenObject of FileTokenContent,
    /// or from an entity with an optional user and expiry time. All three take an origin flag.
    /// GetTokenContent goes the other way, from a token string back to FileTokenContent.
    /// </summary>
    public interface IFileUrlGenerator
    {
        Task<string> GenerateUrl(HttpRequest request, FileEntity fileEntity, bool origin);
        Task<string> GenerateUrl(HttpRequest request, Guid applicationId, TokenObject<FileTokenContent> tokenObject, bool origin);
        Task<string> GenerateUrl(HttpRequest request, Guid applicationId, FileEntity fileEntity, Guid? userId, DateTime? expiredTime, bool origin);
        FileTokenContent GetTokenContent(string token, Guid? userId);
    }

    /// <summary>
    /// Unlike IFileUploadAfterSaveInterceptor, this hook receives the storage provider and the
    /// content Stream as well as the entity and file path. Both hook types expose an integer Order.
    /// </summary>
    public interface IFileUploadInterceptor
    {
        int Order { get; }
        Task Intercept(IStorageProvider storageProvider, FileEntity fileInfo,
            Stream stream, string filePath, RequestUser actor);
    }

    public interface IFileUploadAfterSaveInterceptor
    {
        int Order { get; }
        Task Intercept(FileEntity fileInfo, string filePath, RequestUser actor);
    }

    /// <summary>
    /// ValidFile has no result value, so it can report a bad file only by faulting its Task, while
    /// IsValid answers with a bool.
    /// </summary>
    public interface IFileValidator
    {
        Task<bool> IsValid(IFormFile file);
        Task ValidFile(IFormFile file);
    }
}
