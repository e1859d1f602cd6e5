using System.Reflection;
using System.Runtime.Loader;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Isolated assembly load context for modules.
/// Each module gets its own context to enable:
/// - Isolation between modules (no version conflicts)
/// - Proper unloading of modules
/// - Independent dependency resolution
/// </summary>
internal class ModuleLoadContext : AssemblyLoadContext
{
    private readonly string _moduleDirectory;
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// Shared assemblies that should be loaded from the default context.
    /// These are platform assemblies that all modules can share.
    /// </summary>
    private static readonly string[] SharedAssemblyPrefixes =
    [
        "MelnoLia.",           // Platform framework - shared for type compatibility
        "Microsoft.AspNetCore.",  // ASP.NET Core framework
        "Microsoft.Extensions.",  // Extensions framework
        "Radzen.",               // UI component library
        "System.",
        "Microsoft."
    ];

    /// <summary>
    /// Collectible so the context, and every assembly loaded into it, can be unloaded.
    /// </summary>
    public ModuleLoadContext(string name, string moduleDirectory)
        : base(name, isCollectible: true) // Isolated mode: collectible for unloading
    {
        _moduleDirectory = moduleDirectory;
        // The context name doubles as the main assembly's file name. For example, name "Foo" makes
        // the resolver read Foo.deps.json beside moduleDirectory/Foo.dll.
        _resolver = new AssemblyDependencyResolver(Path.Combine(moduleDirectory, name + ".dll"));
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var assemblyNameStr = assemblyName.Name ?? string.Empty;

        // Check if this should be a shared assembly (loaded from default context)
        if (IsSharedAssembly(assemblyNameStr))
        {
            // Try to load from default context first (by name, not path)
            try
            {
                // Shared names resolve from the default context so platform types have one
                // identity; a type loaded twice would not cast across contexts.
                var defaultAssembly = Default.LoadFromAssemblyName(assemblyName);
                if (defaultAssembly != null)
                {
                    return defaultAssembly;
                }
            }
            catch (FileNotFoundException)
            {
                // Fall through to local load
            }
        }

        // Try to resolve from the module's deps.json
        var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath != null)
        {
            return LoadFromAssemblyPath(assemblyPath);
        }

        // Fallback: try direct path in module directory
        var directPath = Path.Combine(_moduleDirectory, assemblyNameStr + ".dll");
        if (File.Exists(directPath))
        {
            // This covers assemblies missing from deps.json but present next to the module.
            return LoadFromAssemblyPath(directPath);
        }

        // Let the default context handle it
        return null;
    }

    /// <summary>
    /// Check if an assembly should be shared from the default context
    /// </summary>
    private static bool IsSharedAssembly(string assemblyName)
    {
        foreach (var prefix in SharedAssemblyPrefixes)
        {
            // This is a case-insensitive prefix match: "System." covers "System.Text.Json" but not
            // "SystemX".
            if (assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        // Resolve native dependencies from the module directory
        var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (libraryPath != null)
        {
            return LoadUnmanagedDllFromPath(libraryPath);
        }

        // Zero hands the lookup back to the runtime's default native probing.
        return nint.Zero;
    }
}
