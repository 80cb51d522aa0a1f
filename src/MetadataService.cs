/*
 * Manages metadata records attached to nodes, scoped by application id. Read and find methods pass
 * straight to the metadata repository. The add overloads copy the given entities onto each target
 * node through BuildMetadataList, then send the copies to the batch SaveAsync. That batch save
 * checks field names, fills empty ids, runs before-saved interceptors, saves through the
 * repository and then calls AfterSavedInterceptor. The node-scoped SaveAsync builds its copies the
 * same way but uses the repository's node-scoped save, and it runs no before-saved interceptors.
 * After either save, the node cache is invalidated for each touched node before the after-saved
 * interceptors run.
 */
using GALREVAN.FileManagementService.Business.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Extensions;

namespace GALREVAN.FileManagementService.Business;

public class MetadataService : IMetadataService
{
    private readonly IMetadataRepository _metadataRepository;
    private readonly INodeRepository _nodeRepository;

    /// <summary>
    /// Interceptor sets arrive as injected collections and may be empty; at each use they are
    /// sorted by Order, so registration order does not decide when each one runs.
    /// </summary>
    protected readonly IEnumerable<IMetadataAfterSavedInterceptor> MetadataAfterSavedInterceptors;
    protected readonly IEnumerable<IMetadataAfterDeletedInterceptor> MetadataAfterDeletedInterceptors;
    protected readonly IEnumerable<IMetadataBeforeSavedInterceptor> MetadataBeforeSavedInterceptors;

    public MetadataService(IMetadataRepository metadataRepository, INodeRepository nodeRepository, IEnumerable<IMetadataAfterSavedInterceptor> metadataAfterSavedInterceptors, IEnumerable<IMetadataAfterDeletedInterceptor> metadataAfterDeletedInterceptors, IEnumerable<IMetadataBeforeSavedInterceptor> metadataBeforeSavedInterceptors)
    {
        _metadataRepository = metadataRepository;
        _nodeRepository = nodeRepository;
        MetadataAfterSavedInterceptors = metadataAfterSavedInterceptors;
        MetadataAfterDeletedInterceptors = metadataAfterDeletedInterceptors;
        MetadataBeforeSavedInterceptors = metadataBeforeSavedInterceptors;
    }

    /// <summary>
    ///     Danh sách Metadata của items
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="nodeId"></param>
    /// <returns></returns>
    public virtual Task<IEnumerable<MetadataEntity>> ListByParentAsync(Guid applicationId, Guid nodeId) => _metadataRepository.ListByParentAsync(applicationId, nodeId);

    /// <summary>
    ///     Danh sách Metadata của items
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="model"></param>
    /// <returns></returns>
    public virtual Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, MetadataQuery model) => _metadataRepository.ListAllAsync(applicationId, model);

    /// <summary>
    ///     Danh sách node Id của items
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="model"></param>
    /// <returns></returns>
    public virtual Task<IEnumerable<Guid>> ListNodeIdsAsync(Guid applicationId, MetadataQuery model) => _metadataRepository.ListNodeIdsAsync(applicationId, model);

    /// <summary>
    /// Wraps the one entity in an array and uses isMetadataContent false; it returns the first
    /// saved record, or null if the save returns no records.
    /// </summary>
    public virtual async Task<MetadataEntity?> AddAsync(Guid applicationId, Guid nodeId, MetadataEntity metadataEntity, RequestUser actor) => (await AddAsync(applicationId, nodeId, false, new[] { metadataEntity }, actor)).FirstOrDefault();

    public virtual async Task<MetadataEntity?> AddAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, MetadataEntity metadataEntity, RequestUser actor) => (await AddAsync(applicationId, nodeId, isMetadataContent, new[] { metadataEntity }, actor)).FirstOrDefault();

    public virtual Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, Guid nodeId, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor) => AddAsync(applicationId, nodeId, false, metadataEntities, actor);

    /// <summary>
    ///     Add Metadata and Metadata content
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="nodeId"></param>
    /// <param name="isMetadataContent"></param>
    /// <param name="metadataEntities"></param>
    /// <param name="actor"></param>
    /// <returns></returns>
    public virtual async Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor)
    {
        // One node id and n entities yield n new copies, each with a fresh Id, so this always
        // inserts and never updates an existing record.
        var metadataList = BuildMetadataList(applicationId, nodeId, isMetadataContent, metadataEntities);
        return await SaveAsync(applicationId, metadataList, actor);
    }

    /// <summary>
    ///     Add Metadata and Metadata content
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="nodeIds"></param>
    /// <param name="isMetadataContent"></param>
    /// <param name="metadataEntity"></param>
    /// <param name="actor"></param>
    /// <returns></returns>
    public virtual async Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool isMetadataContent, MetadataEntity metadataEntity, RequestUser actor)
    {
        var metadataList = BuildMetadataList(applicationId, nodeIds, isMetadataContent, metadataEntity);
        return await SaveAsync(applicationId, metadataList, actor);
    }

    /// <summary>
    ///     Add Metadata and Metadata content
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="nodeIds"></param>
    /// <param name="isMetadataContent"></param>
    /// <param name="metadataEntities"></param>
    /// <param name="actor"></param>
    /// <returns></returns>
    public virtual async Task<IEnumerable<MetadataEntity>> AddAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor)
    {
        var metadataList = BuildMetadataList(applicationId, nodeIds, isMetadataContent, metadataEntities);
        return await SaveAsync(applicationId, metadataList, actor);
    }

    public virtual async Task<MetadataEntity?> SaveAsync(Guid applicationId, Guid nodeId, MetadataEntity metadataEntity, RequestUser actor) => (await SaveAsync(applicationId, nodeId, false, new[] { metadataEntity }, actor)).FirstOrDefault();

    public virtual async Task<MetadataEntity?> SaveAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, MetadataEntity metadataEntity, RequestUser actor) => (await SaveAsync(applicationId, nodeId, isMetadataContent, new[] { metadataEntity }, actor)).FirstOrDefault();

    public virtual Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor) => SaveAsync(applicationId, nodeId, false, metadataEntities, actor);

    /// <summary>
    /// Unlike the batch SaveAsync, this path does not check MetaFieldName and does not call the
    /// before-saved interceptors.
    /// </summary>
    public virtual async Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, Guid nodeId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor)
    {
        var metadataList = BuildMetadataList(applicationId, nodeId, isMetadataContent, metadataEntities);
        // The repository gets the node id and content flag along with the copies, so the
        // node-scoped save can work on that node's records of that kind.
        var res = await _metadataRepository.SaveAsync(applicationId, nodeId, isMetadataContent, metadataList);
        // Only the single node id is passed on, so one node cache entry is invalidated and the
        // batch-level interceptors receive a one-item set.
        await AfterSavedInterceptor(applicationId, new[] { nodeId }, res, actor);
        return res;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="metadataEntities"></param>
    /// <param name="actor"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public virtual async Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities, RequestUser actor)
    {
        // A set keeps each node id once, so a batch of 10 records on 2 nodes invalidates 2 cache
        // entries and passes 2 ids to the batch-level interceptors.
        var nodeIdsDistinct = new HashSet<Guid>();

        foreach (var metadata in metadataEntities)
        {
            // Throwing here stops the batch before any interceptor or repository call, but
            // entities looked at earlier in the loop may already have been given new Ids.
            if (string.IsNullOrEmpty(metadata.MetaFieldName))
                throw new ArgumentException(IMetadataService.Message_MetaFieldNameNotNullOrEmpty);

            nodeIdsDistinct.Add(metadata.NodeId);

            // Ids that are already set are kept. Copies from the add paths always have ids by this
            // point, because BuildMetadataList assigns them.
            if (metadata.Id == Guid.Empty)
                metadata.Id = Guid.NewGuid();
        }

        if (MetadataBeforeSavedInterceptors != null && MetadataBeforeSavedInterceptors.Any())
        {
            // Entities form the outer loop, so for records A and B and interceptors with Order 1
            // and 2 the calls run A1, A2, B1, B2, each awaited in turn.
            foreach (var metadataBeforeSave in metadataEntities)
                foreach (var metadataBeforeSavedInterceptor in MetadataBeforeSavedInterceptors.OrderBy(x => x.Order))
                    await metadataBeforeSavedInterceptor.Intercept(applicationId, metadataBeforeSave, actor);
        }

        // The repository receives the same entity objects the before-saved interceptors were
        // given.
        var res = await _metadataRepository.SaveAsync(applicationId, metadataEntities);
        // Node ids come from the input entities, while the records passed on are those the
        // repository returned.
        await AfterSavedInterceptor(applicationId, nodeIdsDistinct, res, actor);
        return res;
    }

    /// <summary>
    /// These lookups add no logic: filtering by node, field name and content flag happens in the
    /// repository.
    /// </summary>
    public Task<IEnumerable<MetadataEntity>> ListMetadataContentByFieldNamesAsync(Guid applicationId, Guid nodeId, IEnumerable<string> fieldNames) => _metadataRepository.ListMetadataContentByFieldNamesAsync(applicationId, nodeId, fieldNames);

    public virtual Task<MetadataEntity?> FindMetadataContentByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName) => _metadataRepository.FindMetadataContentByFieldNameAsync(applicationId, nodeId, fieldName);

    public virtual Task<MetadataEntity?> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName) => _metadataRepository.FindMetadataByFieldNameAsync(applicationId, nodeId, fieldName);

    public virtual Task<MetadataEntity?> FindMetadataByFieldNameAsync(Guid applicationId, Guid nodeId, string fieldName, bool isMetadataContent) => _metadataRepository.FindMetadataByFieldNameAsync(applicationId, nodeId, fieldName, isMetadataContent);

    public virtual Task<IEnumerable<MetadataEntity>> ListAllAsync(Guid applicationId, Guid nodeId, bool isMetadataContent) => _metadataRepository.ListAllAsync(applicationId, nodeId, isMetadataContent);

    /// <summary>
    /// Cache invalidation for every node finishes before any after-saved interceptor is called.
    /// When the interceptor set is null or empty, only the invalidation runs.
    /// </summary>
    protected virtual async Task AfterSavedInterceptor(Guid applicationId, IEnumerable<Guid> nodeIdsDistinct, IEnumerable<MetadataEntity> res, RequestUser actor)
    {
        foreach (var nodeIdDistinct in nodeIdsDistinct)
            await _nodeRepository.InvalidCache(applicationId, nodeIdDistinct);

        if (MetadataAfterSavedInterceptors != null && MetadataAfterSavedInterceptors.Any())
        {
            // Each saved record goes through every interceptor in ascending Order, using the
            // per-record Intercept overload.
            foreach (var metadata in res)
                foreach (var metadataAfterSavedInterceptor in MetadataAfterSavedInterceptors.OrderBy(x => x.Order))
                    await metadataAfterSavedInterceptor.Intercept(applicationId, metadata, actor);

            // The interceptors then run a second time, once each in the same order, with the whole
            // node id set instead of single records.
            foreach (var metadataAfterSavedInterceptor in MetadataAfterSavedInterceptors.OrderBy(x => x.Order))
                await metadataAfterSavedInterceptor.Intercept(applicationId, nodeIdsDistinct, actor);
        }
    }

    /// <summary>
    /// Single-node form: wraps the node id in an array and defers to the general builder.
    /// </summary>
    private List<MetadataEntity> BuildMetadataList(Guid applicationId, Guid nodeId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities) => BuildMetadataList(applicationId, new[] { nodeId }, isMetadataContent, metadataEntities);

    private List<MetadataEntity> BuildMetadataList(Guid applicationId, IEnumerable<Guid> nodeIds, bool isMetadataContent, MetadataEntity metadataEntity) => BuildMetadataList(applicationId, nodeIds, isMetadataContent, new[] { metadataEntity });

    /// <summary>
    /// Builds one copy of every entity for every node, grouped by node: nodes N1 and N2 with
    /// entities E1, E2 and E3 give six copies ordered N1E1, N1E2, N1E3, N2E1, N2E2, N2E3. An empty
    /// node list or an empty entity list gives an empty result.
    /// </summary>
    private List<MetadataEntity> BuildMetadataList(Guid applicationId, IEnumerable<Guid> nodeIds, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities)
    {
        var metadataList = new List<MetadataEntity>();
        foreach (var nodeId in nodeIds)
        {
            // Select is lazy, but AddRange enumerates it right away inside the loop, so each copy
            // gets the node id of the current pass.
            var list = metadataEntities.Select(x =>
            {
                // The node, content flag, application and Id values below are set on the object
                // Clone returns. Any Id already on the input entity is replaced with a new Guid.
                var clone = x.Clone();
                clone.NodeId = nodeId;
                clone.IsMetadataContent = isMetadataContent;
                clone.ApplicationId = applicationId;
                clone.Id = Guid.NewGuid();
                return clone;
            });
            metadataList.AddRange(list);
        }

        return metadataList;
    }
}
