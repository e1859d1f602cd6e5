/*
 * Carries the outcome of installing a module with its dependencies: a success flag, the module,
 * any installed dependencies and error messages.
 */
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.AMS.Services;

public class InstallWithDependenciesResult
{
    public bool IsSuccess { get; set; }
    public ModulePackage? Module { get; set; }
    /// <summary>
    /// Getter-only and initialised empty, so callers add items to this list rather than replacing
    /// it.
    /// </summary>
    public List<ModulePackage> InstalledDependencies { get; } = new();
    public List<string> Errors { get; } = new();
}
