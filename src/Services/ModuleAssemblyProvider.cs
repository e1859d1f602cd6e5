using System.Reflection;
using Microsoft.Extensions.Options;
using MelnoLia.AMS.Configuration;

namespace MelnoLia.AMS.Services;

/// <summary>
/// The assemblies the router scans for module pages: those of modules registered in DI plus those
/// of modules loaded at run time.
/// </summary>
public class ModuleAssemblyProvider
{
    private readonly ModuleAssemblyOptions _options;
    private readonly ModuleRegistry _registry;
    private Assembly[] _last;

    /// <summary>Raised when a registry change adds or removes a module assembly.</summary>
    public event EventHandler? AssembliesChanged;

    public ModuleAssemblyProvider(IOptions<ModuleAssemblyOptions> options, ModuleRegistry registry)
    {
        _options = options.Value;
        _registry = registry;
        _last = GetModuleAssemblies().ToArray();
        _registry.ModuleRegistered += OnRegistryChanged;
        _registry.ModuleUnregistered += OnRegistryChanged;
    }

    public IEnumerable<Assembly> GetModuleAssemblies() =>
        _options.Assemblies
            .Concat(_registry.Modules.Values.Select(m => m.GetType().Assembly))
            .Distinct()
            .ToList();

    private void OnRegistryChanged(object? sender, ModuleEventArgs e)
    {
        var current = GetModuleAssemblies().ToArray();
        if (current.SequenceEqual(_last))
            return;
        _last = current;
        AssembliesChanged?.Invoke(this, EventArgs.Empty);
    }
}
