using MelnoLia.AMS.Interfaces;

namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Loads a module package at runtime and registers it with the host.
/// </summary>
public interface IRuntimeModuleLoader
{
    /// <summary>
    /// Loads the package and registers it with the host. The result describes the outcome, so a
    /// failed load can come back as a result.
    /// </summary>
    Task<RuntimeLoadResult> LoadAsync(RuntimeModulePackage package, CancellationToken ct);

    /// <summary>
    /// Unloads a runtime-loaded module. Returns whether the module was unloaded.
    /// </summary>
    Task<bool> UnloadAsync(string moduleId, CancellationToken ct);
}
