using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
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
    /// Initializes deployment configuration on first run
    /// Determines single vs multi mode based on database state and appsettings
    /// </summary>
    Task<DeploymentInitializationResult> InitializeDeploymentAsync();

    /// <summary>
    /// Checks if a module operation is allowed based on deployment context
    /// </summary>
    bool IsOperationAllowed(ModuleOperation operation, string moduleId);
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
