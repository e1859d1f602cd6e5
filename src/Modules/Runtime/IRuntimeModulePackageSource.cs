namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Resolves a <see cref="RuntimeModulePackage"/> for a module id and version,
/// abstracting the concrete storage.
/// </summary>
public interface IRuntimeModulePackageSource
{
    /// <summary>
    /// Resolves the package of the given module version.
    /// </summary>
    Task<RuntimeModulePackage> ResolveAsync(string moduleId, string version, CancellationToken ct);
}
