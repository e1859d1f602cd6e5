using Microsoft.Extensions.DependencyInjection;
using MelnoLia.ModuleRepository;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Extension methods for domain-aware module registry services.
/// </summary>
public static class DomainAwareModuleRegistryExtensions
{
    /// <summary>
    /// Adds domain-aware module registry services to the service collection.
    /// </summary>
    public static IServiceCollection AddDomainAwareModuleRegistry(this IServiceCollection services)
    {
        // Scoped so each request or circuit gets its own registry, matching the scoped
        // DomainContext it serves.
        services.AddScoped<IDomainAwareModuleRegistry, DomainAwareModuleRegistry>();
        return services;
    }
}
