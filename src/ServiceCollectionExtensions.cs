using GALREVAN.FileManagementService.Business.Token;
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.Common.Token;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// The library's composition root: the host calls it with its configuration.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddFileManagementService(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddSingleton(configuration.GetSection(nameof(TokenProviderSettings)).Get<TokenProviderSettings>() ?? new TokenProviderSettings());

        services.AddSingleton<ITokenProvider, FileTokenProvider>();
        return services;
    }
}
