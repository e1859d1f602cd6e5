namespace MelnoLia.AMS.Models;

/// <summary>
/// The <c>AMS:Deployment</c> settings. The defaults describe a single deployment with no preloads
/// and every operation allowed.
/// </summary>
public class DeploymentConfiguration
{
    public string Name { get; set; } = "Default";
    public List<PreloadModuleConfiguration> PreloadModules { get; set; } = new();
    public DeploymentRestrictions Restrictions { get; set; } = new();
    public DeploymentCapabilities Capabilities { get; set; } = new();
}

/// <summary>A module installed at start-up.</summary>
public class PreloadModuleConfiguration
{
    public string ModuleId { get; set; } = string.Empty;
    /// <summary>Null installs the latest version.</summary>
    public string? Version { get; set; }
    public bool Required { get; set; }
    public bool EnabledByDefault { get; set; } = true;
    /// <summary>A locked module refuses every operation.</summary>
    public bool Locked { get; set; }
}

public class DeploymentRestrictions
{
    /// <summary>Empty allows every module.</summary>
    public List<string> AllowedModules { get; set; } = new();
    public List<string> BlockedModules { get; set; } = new();
    public bool AllowInstall { get; set; } = true;
    public bool AllowUninstall { get; set; } = true;
    public bool AllowUpdate { get; set; } = true;
    public bool AllowToggle { get; set; } = true;
}

public class DeploymentCapabilities
{
    public bool EnableModuleRepository { get; set; } = true;
    public bool EnableAutoUpdate { get; set; }
    public bool EnableModuleBrowser { get; set; } = true;
    public bool EnableCustomRepositories { get; set; }
}
