using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Bridges the runtime loader to the host's <see cref="ModuleRegistry"/>.
/// Trivial adapter so <see cref="RuntimeModuleLoader"/> doesn't have to
/// know about the host registry's concrete type.
/// </summary>
public sealed class ModuleRegistryRegistrar : IHostModuleRegistrar
{
    private readonly ModuleRegistry _registry;
    public ModuleRegistryRegistrar(ModuleRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
    }

    /// <summary>
    /// Returns the registry's result unchanged; the loader refuses the load when it is false.
    /// </summary>
    public bool Register(IAppModule module, ModuleMetadata metadata)
        => _registry.RegisterModule(module, metadata);

    /// <summary>
    /// Lets the loader detect a module already present in the host when its own cache has no entry.
    /// </summary>
    public bool IsRegistered(string moduleId) => _registry.IsModuleRegistered(moduleId);

    public Task<bool> UnregisterAsync(string moduleName) => _registry.UnregisterModuleAsync(moduleName);
}
