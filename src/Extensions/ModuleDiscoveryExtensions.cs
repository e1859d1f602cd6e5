using System.Reflection;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.AMS.Configuration;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Extensions;

/// <summary>
/// Extension methods for auto-discovering modules from assemblies
/// </summary>
public static class ModuleDiscoveryExtensions
{
    /// <summary>
    /// Scans assemblies for IAppModule implementations and registers them automatically
    /// </summary>
    public static IServiceCollection AddModulesFromAssemblies(this IServiceCollection services, params Assembly[] assemblies)
    {
        // An assembly passed twice is scanned twice, so its modules are registered twice and
        // resolve twice from IEnumerable<IAppModule>.
        foreach (var assembly in assemblies)
        {
            // Find all types that implement IAppModule
            var moduleTypes = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IAppModule).IsAssignableFrom(t))
                .ToList();

            // Register each module type
            foreach (var moduleType in moduleTypes)
            {
                // Register the module type itself
                services.AddTransient(moduleType);
                
                // Register as IAppModule
                services.AddTransient(typeof(IAppModule), moduleType);
            }

            // Record this assembly for Router discovery
            if (moduleTypes.Count > 0)
            {
                // Configure callbacks accumulate, so each scanned assembly with modules appends
                // itself when ModuleAssemblyOptions is first resolved.
                services.Configure<ModuleAssemblyOptions>(o => o.Assemblies.Add(assembly));
            }
        }

        return services;
    }

    /// <summary>
    /// Registers modules from the assembly of the specified types
    /// </summary>
    public static IServiceCollection AddModulesFromTypes(this IServiceCollection services, params Type[] moduleTypes)
    {
        // Distinct keeps two module types from the same assembly from causing that assembly to be
        // scanned and registered twice.
        var assemblies = moduleTypes.Select(t => t.Assembly).Distinct().ToArray();
        return services.AddModulesFromAssemblies(assemblies);
    }

    /// <summary>
    /// Returns assemblies that contain registered IAppModule implementations.
    /// Call at startup after module registration to get the list of assemblies
    /// that Router must scan for module Blazor components.
    /// </summary>
    public static Assembly[] GetRegisteredModuleAssemblies(this IServiceProvider services)
    {
        // GetService rather than GetRequiredService, so a missing registry yields an empty array
        // instead of throwing.
        var registry = services.GetService<ModuleRegistry>();
        if (registry == null || !registry.Modules.Any())
            return [];

        // Assemblies come from module instances in the registry, not from ModuleAssemblyOptions,
        // so only modules the registry holds are included.
        return registry.Modules.Values
            .Select(m => m.GetType().Assembly)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Adds module assemblies to the Router's additional assembly scanning.
    /// </summary>
    public static Microsoft.AspNetCore.Builder.RazorComponentsEndpointConventionBuilder AddModuleAssemblies(
        this Microsoft.AspNetCore.Builder.RazorComponentsEndpointConventionBuilder builder,
        IServiceProvider services)
    {
        var assemblies = services.GetRegisteredModuleAssemblies();
        // An empty result leaves the builder untouched instead of passing an empty assembly list.
        if (assemblies.Length > 0)
        {
            builder.AddAdditionalAssemblies(assemblies);
        }
        return builder;
    }
}
