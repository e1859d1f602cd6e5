/*
 * Plain data classes for a product: the record of the installed product, the outcome of an
 * install, and what an update check found. They hold no logic, and their list and dictionary
 * properties start empty rather than null.
 */
namespace MelnoLia.AMS.Services;

/// <summary>
/// The installed product, kept in product.json.
/// </summary>
public class InstalledProduct
{
    public string ProductId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Holds DateTime.MinValue until it is set.
    /// </summary>
    public DateTime InstalledDate { get; set; }
    public List<string> InstalledModuleIds { get; set; } = new();
    /// <summary>Module id to the version constraint the product asked for.</summary>
    public Dictionary<string, string> ModuleVersions { get; set; } = new();
    public string? AppliedTheme { get; set; }
}

public class ProductInstallResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> InstalledModules { get; set; } = new();
    public List<string> FailedModules { get; set; } = new();
    public bool RequiresRestart { get; set; }
}

public class ProductUpdateInfo
{
    public string ProductId { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public bool UpdateAvailable { get; set; }
    public List<string> ModulesToUpdate { get; set; } = new();
    public List<string> NewModules { get; set; } = new();
}
