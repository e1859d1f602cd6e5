using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MelnoLia.AMS.Middleware;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Extensions;

/// <summary>
/// Extension methods for registering deployment services in the DI container.
/// </summary>
public static class DeploymentServiceExtensions
{
    /// <summary>
    /// Registers all services required for multi-domain deployment support.
    /// </summary>
    public static IServiceCollection AddDeploymentServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Core services
        services.AddScoped<DomainContext>();
        services.AddScoped<CircuitAuthTokenHolder>();
        services.AddHttpContextAccessor();
        // Registered as CircuitHandler, so Blazor Server picks it up alongside any other circuit
        // handlers for each circuit.
        services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, DomainContextCircuitHandler>();
        
        // Domain service
        services.AddHttpClient<IDomainService, DomainService>();
        
        // Module repository services (for product management)
        services.AddSingleton<ModuleRepository.Models.RepositoryConfiguration>(sp =>
        {
            // Reads configuration from the provider at resolve time; the configuration parameter
            // passed to this method is shadowed here.
            var configuration = sp.GetRequiredService<IConfiguration>();
            return new ModuleRepository.Models.RepositoryConfiguration
            {
                Name = "Default",
                Url = configuration["ModuleRepository:DefaultRepositoryUrl"] ?? "https://modules.example",
                ApiKey = configuration["ModuleRepository:ApiKey"],
                Enabled = true,
                Priority = 0
            };
        });
        // The typed client gets its own HttpClient from the factory; RepositoryConfiguration is a
        // singleton, so every scope shares one instance.
        services.AddHttpClient<ModuleRepository.Services.IProductRepositoryClient, ModuleRepository.Services.ProductRepositoryClient>();
        
        // Product installer
        services.AddScoped<ProductInstaller>();
        
        // Domain-aware module registry
        services.AddScoped<IDomainAwareModuleRegistry, DomainAwareModuleRegistry>();
        
        // Replace the default INavigationEndpointProvider with domain-aware version
        services.RemoveAll<MelnoLia.Core.Services.INavigationEndpointProvider>();
        // RemoveAll must run first, otherwise the earlier registration remains and IEnumerable
        // resolution returns both providers.
        services.AddScoped<MelnoLia.Core.Services.INavigationEndpointProvider, DomainAwareNavigationEndpointProvider>();
        
        return services;
    }

    /// <summary>
    /// Registers the deployment middleware pipeline.
    /// Adds domain resolution only when the deployment mode is Multi.
    /// </summary>
    public static Microsoft.AspNetCore.Builder.IApplicationBuilder UseMultiDomainSupport(
        this Microsoft.AspNetCore.Builder.IApplicationBuilder app,
        IConfiguration configuration)
    {
        // MelnoLia:DeploymentMode wins over AMS:Deployment:Mode; with neither set the mode is
        // Single.
        var modeStr = configuration["MelnoLia:DeploymentMode"] 
            ?? configuration["AMS:Deployment:Mode"] 
            ?? "Single";

        // Parsing is case-insensitive, so "multi" works; an unparsable value falls back to no
        // middleware rather than failing.
        if (Enum.TryParse<Models.DeploymentMode>(modeStr, ignoreCase: true, out var mode) 
            && mode == Models.DeploymentMode.Multi)
        {
            // Runs only at the point this method is called in the pipeline, so place it before
            // anything that depends on the resolved domain.
            app.UseMiddleware<DomainResolutionMiddleware>();
        }

        return app;
    }
}
