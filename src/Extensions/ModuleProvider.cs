/*
 * Exposes the module registry through IModuleProvider; each member forwards straight to the
 * registry, so the rules for enabled state, lookup and aggregation are the registry's.
 */
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Extensions;

/// <summary>
/// Provides access to registered AMS modules and their metadata
/// </summary>
internal class ModuleProvider : IModuleProvider
{
    private readonly ModuleRegistry _registry;
    
    public ModuleProvider(ModuleRegistry registry)
    {
        _registry = registry;
    }
    
    /// <summary>
    /// Returns the values of the registry's Modules map, with no enabled filter.
    /// </summary>
    public IEnumerable<IAppModule> GetModules() => _registry.Modules.Values;
    
    public IEnumerable<IAppModule> GetEnabledModules() => _registry.GetEnabledModules();
    
    public IAppModule? GetModule(string name) => _registry.GetModule(name);
    
    public IEnumerable<ModuleEndPoint> GetEndPoints() => _registry.GetAllEndPoints();
    
    public IEnumerable<ModuleWidget> GetWidgets() => _registry.GetAllWidgets();
}
