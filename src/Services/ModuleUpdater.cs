/*
 * Finds newer repository versions of installed modules and installs them. CheckForUpdateAsync asks
 * the repository client for a module's versions, takes the first entry as the latest and compares
 * it with the installed version through CompareVersions. CheckForUpdatesAsync runs that check one
 * module at a time over everything the installer reports. UpdateModuleAsync picks the highest
 * installed version of one module, checks it, and hands the newer version string to the installer.
 */
using Microsoft.Extensions.Logging;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Manages module updates from the repository.
/// </summary>
public class ModuleUpdater
{
    private readonly IModuleRepositoryClient _repositoryClient;
    private readonly ModuleInstaller _installer;
    private readonly ILogger<ModuleUpdater> _logger;

    public ModuleUpdater(
        IModuleRepositoryClient repositoryClient,
        ModuleInstaller installer,
        ILogger<ModuleUpdater> logger)
    {
        _repositoryClient = repositoryClient;
        _installer = installer;
        _logger = logger;
    }

    /// <summary>
    /// Checks if an update is available for a module.
    /// </summary>
    public async Task<ModuleUpdate?> CheckForUpdateAsync(string moduleId, string currentVersion)
    {
        try
        {
            // The first entry returned is taken as the latest; an empty list yields null, the same
            // result as a failed lookup.
            var latestModule = (await _repositoryClient.GetModuleVersionsAsync(moduleId)).FirstOrDefault();
            if (latestModule == null)
            {
                return null;
            }

            // Compare versions
            if (CompareVersions(latestModule.Version, currentVersion) > 0)
            {
                // Only a strictly greater version counts: "1.2" against "1.2.0" compares equal,
                // and an older repository version also reports no update.
                return new ModuleUpdate
                {
                    ModuleId = moduleId,
                    CurrentVersion = currentVersion,
                    LatestVersion = latestModule.Version,
                    UpdateAvailable = true,
                    Module = latestModule
                };
            }

            // With no update, LatestVersion repeats the current version and Module stays null.
            return new ModuleUpdate
            {
                ModuleId = moduleId,
                CurrentVersion = currentVersion,
                LatestVersion = currentVersion,
                UpdateAvailable = false
            };
        }
        catch (Exception ex)
        {
            // Any exception is logged and mapped to null, including a FormatException from a
            // version part such as "1.0-beta", so callers cannot tell a failure from an unknown
            // module.
            _logger.LogError(ex, "Failed to check for updates for {ModuleId}", moduleId);
            return null;
        }
    }

    /// <summary>
    /// Checks for updates for all installed modules.
    /// </summary>
    public async Task<IEnumerable<ModuleUpdate>> CheckForUpdatesAsync()
    {
        var updates = new List<ModuleUpdate>();
        var installedModules = _installer.GetInstalledModules();

        foreach (var module in installedModules)
        {
            var update = await CheckForUpdateAsync(module.ModuleId, module.Version);
            // Null results from failed checks are dropped here, before the list is filtered to
            // available updates.
            if (update != null)
            {
                updates.Add(update);
            }
        }

        return updates.Where(u => u.UpdateAvailable);
    }

    /// <summary>
    /// Updates a module to the latest version.
    /// </summary>
    public async Task<InstallResult> UpdateModuleAsync(string moduleId)
    {
        _logger.LogInformation("Updating module {ModuleId}", moduleId);

        // Versions are ordered by their numeric parts, so "1.10" sorts above "1.9".
        var installed = _installer.GetInstalledModules().Where(m => m.ModuleId == moduleId).OrderByDescending(m => m.Version, Comparer<string>.Create(CompareVersions)).FirstOrDefault();
        // Matching on ModuleId here is ordinal and case-sensitive, so only an exact id finds the
        // installed entry.
        if (installed == null)
        {
            return InstallResult.Failure($"Module '{moduleId}' is not installed");
        }

        var update = await CheckForUpdateAsync(moduleId, installed.Version);
        if (update == null || !update.UpdateAvailable)
        {
            return InstallResult.Failure("No update available");
        }

        // Installs by the repository's version string and returns the installer's result as it is.
        return await _installer.InstallModuleAsync(moduleId, update.LatestVersion);
    }

    private static int CompareVersions(string version1, string version2)
    {
        // int.Parse throws on any part that is not a whole number, such as "0-beta", so callers
        // see an exception rather than an ordering.
        var parts1 = version1.Split('.').Select(int.Parse).ToArray();
        var parts2 = version2.Split('.').Select(int.Parse).ToArray();

        // Missing trailing parts count as zero. For example, "1.10" against "1.9" gives [1,10] and
        // [1,9]: index 0 ties, index 1 has 10 > 9, so the result is positive.
        for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
        {
            var part1 = i < parts1.Length ? parts1[i] : 0;
            var part2 = i < parts2.Length ? parts2[i] : 0;

            if (part1 != part2)
                return part1.CompareTo(part2);
        }

        // Zero means every part matched after padding, as with "2.0" and "2".
        return 0;
    }
}

/// <summary>
/// Module update information.
/// </summary>
public class ModuleUpdate
{
    public required string ModuleId { get; init; }
    public required string CurrentVersion { get; init; }
    /// <summary>
    /// Equals CurrentVersion when no update is available.
    /// </summary>
    public required string LatestVersion { get; init; }
    public bool UpdateAvailable { get; init; }
    /// <summary>
    /// Set only when UpdateAvailable is true.
    /// </summary>
    public ModulePackage? Module { get; init; }
}
