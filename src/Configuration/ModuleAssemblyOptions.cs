using System.Reflection;

namespace MelnoLia.AMS.Configuration;

/// <summary>
/// Assemblies of modules registered in DI, which the router scans for module pages.
/// </summary>
public class ModuleAssemblyOptions
{
    public List<Assembly> Assemblies { get; } = new();
}
