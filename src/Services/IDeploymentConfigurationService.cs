using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Interface for deployment configuration management
/// Service for managing MelnoLia deployment configuration.
/// Handles single vs multi deployment modes and provides context-aware operations.
/// </summary>
public interface IDeploymentConfigurationService
{
    /// <summary>
    /// Gets the current deployment configuration
    /// </summary>
    DeploymentConfiguration GetConfiguration();

    /// <summary>
    /// Initializes the deployment by preloading configured modules
    /// </summary>
    /// <returns>The result of the initialization</returns>
    Task<DeploymentInitializationResult> InitializeDeploymentAsync();

    /// <summary>
    /// Checks if an operation is allowed by current deployment configuration
    /// </summary>
    bool IsOperationAllowed(ModuleOperation operation, string moduleId);

    /// <summary>
    /// Checks if a capability is enabled
    /// </summary>
    bool IsCapabilityEnabled(string capability);
}

/// <summary>
/// Result of deployment initialization
/// </summary>
public class DeploymentInitializationResult
{
    /// <summary>
    /// False until InitializeDeploymentAsync sets it; true exactly when Errors is empty.
    /// </summary>
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Module IDs newly installed in this run; AlreadyInstalledModules holds those found present,
    /// and a module appears in at most one of the two.
    /// </summary>
    public List<string> InstalledModules { get; set; } = new();
    public List<string> AlreadyInstalledModules { get; set; } = new();
    /// <summary>
    /// Failures of Required modules only; optional-module failures go to Warnings.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// The kinds of module change that IsOperationAllowed checks against the current deployment mode.
/// </summary>
public enum ModuleOperation
{
    /// <summary>
    /// Install and Uninstall add or remove a module. Update changes its version, and Toggle enables
    /// or disables it.
    /// </summary>
    Install,
    Uninstall,
    Update,
    Toggle
}
