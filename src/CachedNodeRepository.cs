/*
 * Exposes the direct-query node repository under another type name that also declares
 * INodeRepository and IFolderRepository; it adds no members of its own, so every call runs the
 * inherited base-class logic.
 */
using System;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB;

namespace GALREVAN.FileManagementService.Business;

[Obsolete("Use DirectQueryNodeRepository instead.")]
public class CachedNodeRepository : DirectQueryNodeRepository, INodeRepository, IFolderRepository
{
    /// <summary>
    /// Passes every dependency through unchanged, in the same order, to the base constructor.
    /// </summary>
    public CachedNodeRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver, 
        ICacheService cacheService, INodeCacheKeyBuilder nodeCacheKeyBuilder, IMetadataFactory metadataFactory,
        IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository) 
        : base(dbContext, dbConnectionStringResolver, cacheService, nodeCacheKeyBuilder, metadataFactory, aclItemRepository, metadataRepository)
    {
    }
}
