using Microsoft.Extensions.DependencyInjection;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.ModuleRepository;

public static class ModuleRepositoryServiceExtensions
{
    /// <summary>
    /// Registers the repository manager over the configured <see cref="Models.RepositoryConfiguration"/>s
    /// and the agent policy clients of the primary repository.
    /// </summary>
    public static IServiceCollection AddMelnoLiaModuleRepository(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.AddSingleton<RepositoryManager>();
        services.AddHttpClient<RepositoryPolicyClient>();
        services.AddTransient<ITenantTargetPolicyClient>(sp => sp.GetRequiredService<RepositoryPolicyClient>());
        services.AddTransient<IAgentRoleClient>(sp => sp.GetRequiredService<RepositoryPolicyClient>());
        services.AddTransient<IRoleTargetPolicyClient>(sp => sp.GetRequiredService<RepositoryPolicyClient>());
        return services;
    }
}
