/*
 * Registers everything the file-management library needs in one call. That covers the
 * configuration and the settings bound from it, the database context and connection resolver,
 * caching, metadata and permission validation, model factories, repositories and services, and the
 * file token, URL, validation, storage and upload pieces. Most are scoped, so each request scope
 * gets its own instances. Singletons are built once, so any scoped dependency they took would be
 * held for the app's lifetime. Order matters only where one service type is registered twice.
 */
using GALREVAN.FileManagementService.Business.Files;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Business.ModelFactory;
using GALREVAN.FileManagementService.Business.ObjectRelations;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Business.StorageProviders;
using GALREVAN.FileManagementService.Business.Token;
using GALREVAN.FileManagementService.Business.UserNode;
using GALREVAN.FileManagementService.Business.Validators;
using GALREVAN.FileManagementService.DB;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Framework.DB;
using GALREVAN.Metadata.Business;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// The library's composition root: the host calls it with its configuration and the options of the
/// file-management database (provider and connection).
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddFileManagementService(this IServiceCollection services, IConfiguration configuration,
        Action<DbContextOptionsBuilder> configureDatabase = null)
    {
        // Registers the IConfiguration instance itself, so services can take it in their
        // constructors.
        services.AddSingleton(configuration);
        // Bound once here: a missing section makes Get return null and a default instance is used,
        // and later changes to the configuration are not seen.
        services.AddSingleton(configuration.GetSection(nameof(TokenProviderSettings)).Get<TokenProviderSettings>() ?? new TokenProviderSettings());
        services.AddSingleton(configuration.GetSection(nameof(FileSettings)).Get<FileSettings>() ?? new FileSettings());

        // With a null configureDatabase the lambda does nothing and the options builder is left
        // untouched.
        services.AddDbContext<FileMngDataContext>(options => configureDatabase?.Invoke(options));
        services.AddScoped<IDbConnectionStringResolver, FileMngDbConnectionStringResolver>();
        services.AddMemoryCache();
        services.AddSingleton<ICacheService, MemoryCacheService>();
        services.AddHttpContextAccessor();

        services.AddSingleton<IMetaClassRepository, ConfigurationMetaClassRepository>();
        services.AddScoped<IMetadataFactory, MetadataFactory>();
        services.AddScoped<IMetadataValidator, MetadataValidator>();
        services.AddScoped<IPermissionValidator, PermissionValidator>();
        // A second IPermissionValidator: resolving IEnumerable<IPermissionValidator> gives both,
        // in this order, while resolving a single IPermissionValidator gives only this last one.
        services.AddScoped<IPermissionValidator, RelatedRoleHasViewModifyDeleteSharePermissionValidator>();
        services.AddScoped<IPermissionValidatorResolver, PermissionValidatorResolver>();
        services.AddScoped<INodeModelFactory, NodeModelFactory>();
        services.AddScoped<IFileModelFactory, FileModelFactory>();

        services.AddSingleton<INodeCacheKeyBuilder, NodeCacheKeyBuilder>();
        services.AddScoped<IMetadataRepository, MetadataRepository>();
        services.AddScoped<IACLItemRepository, ACLItemRepository>();
        services.AddScoped<IFileRepository, FileRepository>();
        // One DirectQueryNodeRepository per scope; the two factories below hand out that same
        // instance, so INodeRepository and IFolderRepository share it, and its state, within a
        // request.
        services.AddScoped<DirectQueryNodeRepository>();
        services.AddScoped<INodeRepository>(x => x.GetRequiredService<DirectQueryNodeRepository>());
        services.AddScoped<IFolderRepository>(x => x.GetRequiredService<DirectQueryNodeRepository>());
        services.AddScoped<IWorkContentRepository, WorkContentRepository>();
        services.AddScoped<IWorkContentService, WorkContentService>();
        services.AddScoped<INodeContentRepository, NodeContentRepository>();
        services.AddScoped<INodeContentService, NodeContentService>();
        services.AddScoped<INodeRelationsRepository, NodeRelationsRepository>();
        services.AddScoped<INodeRelationsService, NodeRelationsService>();
        services.AddScoped<IObjectRelationRepository, ObjectRelationRepository>();
        services.AddScoped<IObjectRelationService, ObjectRelationService>();
        services.AddScoped<UserNode.IUserNodeRepository, UserNodeRepository>();
        services.AddScoped<IMetadataService, MetadataService>();
        services.AddScoped<Nodes.Interceptors.INodeBeforeDeletedInterceptor, Nodes.Interceptors.NodeChildrenDeletedInterceptor>();
        services.AddScoped<INodeService, NodeService>();
        services.AddScoped<INodeBaseService, NodeBaseService>();

        services.AddSingleton<ITokenProvider, FileTokenProvider>();
        services.AddScoped<IFileUrlGenerator, FileUrlGenerator>();
        services.AddScoped<IFileValidator, FileValidator>();
        services.AddScoped<FileManagementService.StorageProviders.Business.IConfigurationResolver, ConfigurationResolver>();
        // The only IStorageProvider registered here, so a single IStorageProvider always resolves
        // to FtpStorageProvider.
        services.AddScoped<FileManagementService.StorageProviders.Business.IStorageProvider, FtpStorageProvider>();
        services.AddScoped<IStorageProviderResolver, StorageProviderResolver>();
        services.AddScoped<IFileUploadService, FileUploadService>();
        // Returns the collection so calls can be chained.
        return services;
    }
}
