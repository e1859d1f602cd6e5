/*
 * Resolves a module's dependency tree against the repository and installs it, using whichever
 * installer was supplied. ResolveDependenciesAsync walks the tree depth-first, skips dependencies
 * already installed that meet their constraint, and lists the rest so that each one comes after
 * its own dependencies. InstallWithDependenciesAsync settles on a concrete module version, stops
 * on any resolution error, then installs the listed dependencies in order and the module last.
 * Both public methods catch exceptions and report them as text in the result's Errors list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Storage;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Dependency resolver and installer with dependency management
/// </summary>
public class DependencyResolver
{
    private readonly IModuleRepositoryClient _repositoryClient;
    private readonly ModuleInstaller? _fileInstaller;
    private readonly WasmModuleInstaller? _wasmInstaller;
    private readonly ILogger<DependencyResolver> _logger;
    /// <summary>
    /// True only when a WASM installer is given without a file installer; when both are given, the
    /// file installer is the one used.
    /// </summary>
    private readonly bool _isWasmEnvironment;

    public DependencyResolver(
        IModuleRepositoryClient repositoryClient,
        ModuleInstaller? fileInstaller,
        WasmModuleInstaller? wasmInstaller,
        ILogger<DependencyResolver> logger)
    {
        _repositoryClient = repositoryClient;
        _fileInstaller = fileInstaller;
        _wasmInstaller = wasmInstaller;
        _logger = logger;
        _isWasmEnvironment = wasmInstaller != null && fileInstaller == null;

        // Requiring at least one installer means every resolver can both check installed modules
        // and install them.
        if (fileInstaller == null && wasmInstaller == null)
        {
            throw new InvalidOperationException("At least one installer (file or WASM) must be provided");
        }
    }

    /// <summary>
    /// Resolve dependencies for a module
    /// </summary>
    public async Task<DependencyResolutionResult> ResolveDependenciesAsync(string moduleId, string version)
    {
        var result = new DependencyResolutionResult();
        // This set is shared across the whole recursion.
        var visited = new HashSet<string>();

        try
        {
            // Resolution does not stop at the first missing module or unmatched constraint, so one
            // call can report several errors.
            await ResolveDependenciesRecursiveAsync(moduleId, version, result, visited);
            return result;
        }
        catch (Exception ex)
        {
            // The returned result may still hold dependencies gathered before the failure, so
            // callers must check Errors before using them.
            _logger.LogError(ex, "Failed to resolve dependencies for {ModuleId} v{Version}", moduleId, version);
            result.Errors.Add($"Dependency resolution failed: {ex.Message}");
            return result;
        }
    }

    private async Task ResolveDependenciesRecursiveAsync(
        string moduleId,
        string version,
        DependencyResolutionResult result,
        HashSet<string> visited)
    {
        // The key includes the version, so the same module at a different version is not seen as a
        // repeat. visited holds the modules on the current path, so only a module met again on its
        // own path is reported as circular; a module reached by two paths is not.
        var moduleKey = $"{moduleId}@{version}";
        if (visited.Contains(moduleKey))
        {
            _logger.LogWarning("Circular dependency detected: {ModuleKey}", moduleKey);
            result.Errors.Add($"Circular dependency detected: {moduleKey}");
            return;
        }

        // Get module dependencies
        var versions = await _repositoryClient.GetModuleVersionsAsync(moduleId);
        // Versions match by exact string, so "1.0" does not find a package listed as "1.0.0".
        var module = versions.FirstOrDefault(m => m.Version == version);

        // A missing module ends only this branch; its siblings are still resolved.
        if (module == null)
        {
            result.Errors.Add($"Module '{moduleId}' version '{version}' not found");
            return;
        }

        // The key is added only after the lookup succeeds, so a missing module never stays on the
        // path.
        visited.Add(moduleKey);

        // Process each dependency
        foreach (var dependency in module.Dependencies)
        {
            _logger.LogDebug("Processing dependency {DependencyId} {Constraint}", 
                dependency.ModuleId, dependency.VersionConstraint);

            // Check if dependency is already installed
            if (await IsDependencyInstalledAsync(dependency.ModuleId, dependency.VersionConstraint))
            {
                // An installed dependency is not descended into, so its own dependencies are not
                // checked here.
                _logger.LogDebug("Dependency {DependencyId} already satisfied", dependency.ModuleId);
                continue;
            }

            // Find compatible version
            var dependencyVersions = await _repositoryClient.GetModuleVersionsAsync(dependency.ModuleId);
            // The first satisfying version in the repository's order is taken, not the highest;
            // with versions listed [1.0, 2.0] and ">=1.0", 1.0 is chosen.
            var compatibleVersion = dependencyVersions
                .FirstOrDefault(v => SatisfiesConstraint(v.Version, dependency.VersionConstraint));

            // The error is recorded and the loop moves on to the next dependency.
            if (compatibleVersion == null)
            {
                result.Errors.Add($"No compatible version found for dependency '{dependency.ModuleId}' ({dependency.VersionConstraint})");
                continue;
            }

            // Recursively resolve dependencies of this dependency
            await ResolveDependenciesRecursiveAsync(
                dependency.ModuleId, 
                compatibleVersion.Version, 
                result, 
                visited);

            // Add to dependencies to install after its own, once even when two modules depend on it
            if (!result.Dependencies.Any(d => d.Id == compatibleVersion.Id && d.Version == compatibleVersion.Version))
                result.Dependencies.Add(compatibleVersion);
        }

        // Taking the key off on the way out is what lets a dependency shared by two branches be
        // resolved again without being flagged as circular.
        visited.Remove(moduleKey);
    }

    /// <summary>
    /// Install module with all dependencies
    /// </summary>
    public async Task<InstallWithDependenciesResult> InstallWithDependenciesAsync(string moduleId, string? version = null)
    {
        var result = new InstallWithDependenciesResult();

        try
        {
            // Get module info
            // If version is specified, try to find it in versions
            // Otherwise, get latest
            ModulePackage? module;
            // With an explicit version the package must match it exactly; with none, the
            // repository's GetModuleAsync result decides the version.
            if (version != null)
            {
                var versions = await _repositoryClient.GetModuleVersionsAsync(moduleId);
                module = versions.FirstOrDefault(m => m.Version == version);
            }
            else
            {
                module = await _repositoryClient.GetModuleAsync(moduleId);
            }
            if (module == null)
            {
                result.Errors.Add($"Module '{moduleId}' not found");
                return result;
            }

            // The concrete version is used from here on, even when the caller passed null.
            var actualVersion = module.Version;

            // Resolve dependencies
            var resolution = await ResolveDependenciesAsync(moduleId, actualVersion);
            
            // Any resolution error, circular ones included, aborts before anything is installed.
            if (resolution.Errors.Any())
            {
                result.Errors.AddRange(resolution.Errors);
                return result;
            }

            // Install dependencies first
            foreach (var dependency in resolution.Dependencies)
            {
                // A failed dependency is recorded and stops the install: nothing that needs it is
                // installed.
                var (depSuccess, depError) = await InstallModuleInternalAsync(dependency.Id, dependency.Version);
                // Dependencies installed before a failure stay installed and are listed in
                // InstalledDependencies.
                if (depSuccess)
                {
                    result.InstalledDependencies.Add(dependency);
                }
                else
                {
                    result.Errors.Add($"Failed to install dependency '{dependency.Id}': {depError}");
                    return result;
                }
            }

            // Install the module itself
            var (moduleSuccess, moduleError) = await InstallModuleInternalAsync(moduleId, actualVersion);
            if (moduleSuccess)
            {
                // IsSuccess and Module are set only here, after the module itself installs.
                result.IsSuccess = true;
                result.Module = module;
            }
            else
            {
                result.Errors.Add($"Failed to install module: {moduleError}");
            }

            return result;
        }
        catch (Exception ex)
        {
            // Installs completed before the exception are left in place.
            _logger.LogError(ex, "Failed to install module with dependencies");
            result.Errors.Add($"Installation failed: {ex.Message}");
            return result;
        }
    }

    #region Helper Methods

    /// <summary>
    /// Only two constraint forms are understood: "&gt;=X" compares numerically, and anything else
    /// must equal the version string after trimming. For example, "1.3.0" against "&gt;= 1.2"
    /// compares [1,3,0] with [1,2] and passes at the second part.
    /// </summary>
    private bool SatisfiesConstraint(string version, string constraint)
    {
        // Simple constraint checking
        if (constraint.StartsWith(">="))
        {
            var minVersion = constraint.Substring(2).Trim();
            return CompareVersions(version, minVersion) >= 0;
        }
        
        return version == constraint.Trim();
    }

    /// <summary>
    /// Parts are compared as integers, with missing parts counted as zero, so "1.2" equals "1.2.0".
    /// A non-numeric part such as in "1.0-beta" makes int.Parse throw, which reaches the public
    /// method's catch.
    /// </summary>
    private static int CompareVersions(string version1, string version2)
    {
        // Simple version comparison
        var v1Parts = version1.Split('.').Select(int.Parse).ToArray();
        var v2Parts = version2.Split('.').Select(int.Parse).ToArray();

        // Runs to the longer of the two part lists so that trailing parts still count.
        for (int i = 0; i < Math.Max(v1Parts.Length, v2Parts.Length); i++)
        {
            var v1 = i < v1Parts.Length ? v1Parts[i] : 0;
            var v2 = i < v2Parts.Length ? v2Parts[i] : 0;
            
            if (v1 != v2) return v1.CompareTo(v2);
        }

        return 0;
    }

    /// <summary>
    /// Matches the installed module by exact, case-sensitive ModuleId and checks only the first
    /// match.
    /// </summary>
    private async Task<bool> IsDependencyInstalledAsync(string moduleId, string versionConstraint)
    {
        if (_isWasmEnvironment)
        {
            // The WASM installer's list is fetched asynchronously, while the file installer's
            // below is read synchronously.
            var installed = (await _wasmInstaller!.GetInstalledModulesAsync())
                .FirstOrDefault(m => m.ModuleId == moduleId);

            return installed != null && SatisfiesConstraint(installed.Version, versionConstraint);
        }
        else if (_fileInstaller != null)
        {
            var installed = _fileInstaller.GetInstalledModules()
                .FirstOrDefault(m => m.ModuleId == moduleId);

            return installed != null && SatisfiesConstraint(installed.Version, versionConstraint);
        }
        
        return false;
    }

    /// <summary>
    /// Turns the chosen installer's result into a success flag and its error message.
    /// </summary>
    private async Task<(bool success, string? error)> InstallModuleInternalAsync(
        string moduleId, 
        string version)
    {
        if (_isWasmEnvironment)
        {
            var result = await _wasmInstaller!.InstallModuleAsync(moduleId, version);
            return (result.IsSuccess, result.ErrorMessage);
        }
        else if (_fileInstaller != null)
        {
            var result = await _fileInstaller.InstallModuleAsync(moduleId, version);
            return (result.IsSuccess, result.ErrorMessage);
        }
        
        return (false, "No installer available");
    }

    #endregion
}

/// <summary>
/// Dependency resolution result
/// </summary>
public class DependencyResolutionResult
{
    /// <summary>
    /// Install order: each dependency follows its own dependencies, and a given Id and Version
    /// appears only once.
    /// </summary>
    public List<ModulePackage> Dependencies { get; } = new();
    /// <summary>
    /// Any entry here means resolution failed, and InstallWithDependenciesAsync will install
    /// nothing.
    /// </summary>
    public List<string> Errors { get; } = new();
}
