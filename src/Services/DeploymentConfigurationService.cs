/*
 * Reads the AMS:Deployment configuration section once, caches it, and uses it to decide which
 * modules to preload at startup, whether a module operation is permitted, and whether a named
 * capability is on. GetConfiguration lazily loads and caches the bound settings, and every other
 * public method goes through it, so all of them see the same instance. InitializeDeploymentAsync
 * walks the preload list and installs missing modules through a DependencyResolver taken from a
 * fresh scope. It then applies each module's default enabled state in the ModuleRegistry. Failures
 * are collected per module rather than thrown, and each module's Required flag decides whether
 * they count as errors or warnings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using MelnoLia.AMS;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Service for managing deployment configuration
/// Reads deployment mode from appsettings.json and enforces restrictions
/// </summary>
public class DeploymentConfigurationService : IDeploymentConfigurationService
{
    private readonly IConfiguration _configuration;
    private readonly ModuleInstaller _installer;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ModuleRegistry _moduleRegistry;
    private readonly ILogger<DeploymentConfigurationService> _logger;
    /// <summary>
    /// Null until the first GetConfiguration call, then always set, because LoadConfiguration
    /// assigns it on both success and failure.
    /// </summary>
    private DeploymentConfiguration? _deploymentConfig;

    public DeploymentConfigurationService(
        IConfiguration configuration,
        ModuleInstaller installer,
        IServiceScopeFactory serviceScopeFactory,
        ModuleRegistry moduleRegistry,
        ILogger<DeploymentConfigurationService> logger)
    {
        _configuration = configuration;
        _installer = installer;
        _serviceScopeFactory = serviceScopeFactory;
        _moduleRegistry = moduleRegistry;
        _logger = logger;
    }

    /// <summary>
    /// Gets the current deployment configuration
    /// </summary>
    public DeploymentConfiguration GetConfiguration()
    {
        // The settings are read once and the cache is never cleared here, so later changes to the
        // section are not seen by this instance.
        if (_deploymentConfig == null)
        {
            LoadConfiguration();
        }

        // The fallback only matters if loading left the field null, and LoadConfiguration assigns
        // it on every path.
        return _deploymentConfig ?? new DeploymentConfiguration();
    }

    /// <summary>
    /// Loads deployment configuration from appsettings.json
    /// </summary>
    private void LoadConfiguration()
    {
        try
        {
            var deploymentSection = _configuration.GetSection("AMS:Deployment");
            // Get returns null when the section is missing, so an absent section yields default
            // settings instead of null.
            _deploymentConfig = deploymentSection.Get<DeploymentConfiguration>() 
                ?? new DeploymentConfiguration();

            _logger.LogInformation("Loaded deployment configuration: {Name}", _deploymentConfig.Name);
        }
        catch (Exception ex)
        {
            // Binding errors are swallowed here so that callers always receive a usable
            // configuration.
            _logger.LogError(ex, "Failed to load deployment configuration, using defaults");
            _deploymentConfig = new DeploymentConfiguration();
        }
    }

    /// <summary>
    /// Initializes the deployment by preloading configured modules
    /// </summary>
    public async Task<DeploymentInitializationResult> InitializeDeploymentAsync()
    {
        var result = new DeploymentInitializationResult();
        var config = GetConfiguration();

        _logger.LogInformation("Initializing deployment: {Name}", config.Name);
        _logger.LogInformation("Preloading {Count} modules", config.PreloadModules.Count);

        // Modules are processed one at a time in list order, and each iteration has its own try so
        // one failing module does not stop the rest.
        foreach (var preloadModule in config.PreloadModules)
        {
            try
            {
                _logger.LogInformation("Preloading module: {ModuleId} (Required: {Required})",
                    preloadModule.ModuleId, preloadModule.Required);

                // Check if already installed
                var installed = _installer.GetInstalledModules()
                    .FirstOrDefault(m => m.ModuleId == preloadModule.ModuleId);

                if (installed == null)
                {
                    // Install the module
                    using var scope = _serviceScopeFactory.CreateScope();
                    // The resolver comes from a new scope, which is disposed when this if-block
                    // ends, after the awaited install has completed.
                    var dependencyResolver = scope.ServiceProvider.GetRequiredService<DependencyResolver>();

                    var installResult = await dependencyResolver.InstallWithDependenciesAsync(
                        preloadModule.ModuleId,
                        preloadModule.Version);

                    // Only a successful install adds the module to InstalledModules, and the
                    // enable-state step below relies on that list.
                    if (installResult.IsSuccess)
                    {
                        result.InstalledModules.Add(preloadModule.ModuleId);
                        _logger.LogInformation("Successfully preloaded module: {ModuleId}",
                            preloadModule.ModuleId);
                    }
                    else
                    {
                        // Required decides severity: a failed required module makes the whole
                        // result fail, while a failed optional one only adds a warning.
                        if (preloadModule.Required)
                        {
                            var error = $"Failed to install required module: {preloadModule.ModuleId}";
                            result.Errors.Add(error);
                            _logger.LogError(error);
                        }
                        else
                        {
                            result.Warnings.Add($"Failed to install optional module: {preloadModule.ModuleId}");
                            _logger.LogWarning("Failed to install optional module: {ModuleId}",
                                preloadModule.ModuleId);
                        }
                    }
                }
                else
                {
                    result.AlreadyInstalledModules.Add(preloadModule.ModuleId);
                    _logger.LogInformation("Module already installed: {ModuleId}", preloadModule.ModuleId);
                }

                // Apply enable/disable state
                if (installed != null || result.InstalledModules.Contains(preloadModule.ModuleId))
                {
                    // State is applied to modules that were already present as well as newly
                    // installed ones, so EnabledByDefault is reapplied on every initialization.
                    // Modules that the registry does not return are skipped.
                    var module = _moduleRegistry.GetModule(preloadModule.ModuleId);
                    if (module != null)
                    {
                        _moduleRegistry.SetModuleState(preloadModule.ModuleId, preloadModule.EnabledByDefault);
                    }
                }
            }
            catch (Exception ex)
            {
                // Thrown exceptions follow the same Required split as install failures, and the
                // recorded text includes the exception message.
                var errorMsg = $"Error preloading module {preloadModule.ModuleId}: {ex.Message}";
                
                if (preloadModule.Required)
                {
                    result.Errors.Add(errorMsg);
                    _logger.LogError(ex, "Error preloading required module: {ModuleId}",
                        preloadModule.ModuleId);
                }
                else
                {
                    result.Warnings.Add(errorMsg);
                    _logger.LogWarning(ex, "Error preloading optional module: {ModuleId}",
                        preloadModule.ModuleId);
                }
            }
        }

        // Warnings never fail the run, and an empty preload list gives success with all lists
        // empty.
        result.IsSuccess = !result.Errors.Any();

        _logger.LogInformation("Deployment initialization {Status}: {Installed} installed, {Existing} already present, {Errors} errors, {Warnings} warnings",
            result.IsSuccess ? "succeeded" : "failed",
            result.InstalledModules.Count,
            result.AlreadyInstalledModules.Count,
            result.Errors.Count,
            result.Warnings.Count);

        return result;
    }

    /// <summary>
    /// Checks if an operation is allowed by current deployment configuration
    /// </summary>
    public bool IsOperationAllowed(ModuleOperation operation, string moduleId)
    {
        var config = GetConfiguration();
        // Checks run in a fixed order: lock, whitelist, blacklist, then the flag for the
        // operation. The first refusal returns false, and an operation value outside the four
        // named ones also ends in false.
        var restrictions = config.Restrictions;

        // Check if module is locked
        var preloadModule = config.PreloadModules.FirstOrDefault(m => m.ModuleId == moduleId);
        // A locked preload entry blocks every operation type, including Toggle, before any other
        // rule is checked. String == compares module IDs case-sensitively.
        if (preloadModule?.Locked == true)
        {
            _logger.LogWarning("Operation {Operation} blocked: module {ModuleId} is locked",
                operation, moduleId);
            return false;
        }

        // Check whitelist/blacklist
        if (restrictions.AllowedModules.Any() && !restrictions.AllowedModules.Contains(moduleId))
        {
            // An empty AllowedModules list means no whitelist applies. Once the list has entries,
            // any module not in it is refused; for example, AllowedModules ["a"] with moduleId "b"
            // returns false.
            _logger.LogWarning("Operation {Operation} blocked: module {ModuleId} not in whitelist",
                operation, moduleId);
            return false;
        }

        // The blacklist is checked after the whitelist, so a module listed in both is still
        // refused.
        if (restrictions.BlockedModules.Contains(moduleId))
        {
            _logger.LogWarning("Operation {Operation} blocked: module {ModuleId} is blacklisted",
                operation, moduleId);
            return false;
        }

        // Check operation-specific allowances
        return operation switch
        {
            ModuleOperation.Install => restrictions.AllowInstall,
            ModuleOperation.Uninstall => restrictions.AllowUninstall,
            ModuleOperation.Update => restrictions.AllowUpdate,
            ModuleOperation.Toggle => restrictions.AllowToggle,
            _ => false
        };
    }

    /// <summary>
    /// Checks if a capability is enabled
    /// </summary>
    public bool IsCapabilityEnabled(string capability)
    {
        var config = GetConfiguration();
        var capabilities = config.Capabilities;

        // The name is lowercased before matching, so "AutoUpdate" and "autoupdate" both select
        // EnableAutoUpdate, and any unrecognized name returns false.
        return capability.ToLower() switch
        {
            "modulerepository" => capabilities.EnableModuleRepository,
            "autoupdate" => capabilities.EnableAutoUpdate,
            "modulebrowser" => capabilities.EnableModuleBrowser,
            "customrepositories" => capabilities.EnableCustomRepositories,
            _ => false
        };
    }
}
