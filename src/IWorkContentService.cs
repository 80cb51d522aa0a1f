/*
 * Service-level counterpart of the work content repository: it finds, lists by node or ids, pages
 * and saves WorkContentEntity records per application, with the actor id on writes. Unlike the
 * repository it offers no count, but it adds node-scoped listing and a latest-by-node lookup that
 * returns only an id object.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    public interface IWorkContentService
    {
        Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId);

        Task<WorkContentEntity> FindAsync(Guid applicationId, Guid workContentId, bool ignoreCache);

        /// <summary>
        /// Returns a WorkContentIdObject, not the full entity, for a node's latest content.
        /// </summary>
        Task<WorkContentIdObject> FindLastestByNodeAsync(Guid applicationId, Guid nodeId);

        Task<IEnumerable<WorkContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId, WorkContentQueryModel query);

        /// <summary>
        /// Marked obsolete in favour of the overload above that takes a query model.
        /// </summary>
        [Obsolete("Ham nay khong toi uu hieu suat. Hay su dung ham ListByNodeAsync va them tham so FileQueryModel.")]
        Task<IEnumerable<WorkContentEntity>> ListByNodeAsync(Guid applicationId, Guid nodeId);

        Task<IEnumerable<WorkContentEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> workContentIds);

        Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query);

        Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel queryModel);

        Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId);

        Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId);

        Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId);
    }
}
