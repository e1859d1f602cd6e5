/*
 * Brings each registered module's Enabled flag in line with the set of module names allowed by the
 * current mode. Changes go through the registry's SetModuleState, so its ModuleStateChanged event
 * fires for each change. The domain context's mode flags choose where that set comes from: the
 * platform configuration, the domain's own list, or every module not marked platform-admin-only.
 * Modules marked platform-admin-only are switched on in every mode and never switched off here.
 */
using Microsoft.Extensions.Logging;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Service responsible for synchronizing module states after platform configuration loads.
/// </summary>
public class ModuleStateSynchronizationService
{
    private readonly ModuleRegistry _moduleRegistry;
    private readonly IDomainService _domainService;
    private readonly DomainContext _domainContext;
    private readonly ILogger<ModuleStateSynchronizationService> _logger;

    public ModuleStateSynchronizationService(
        ModuleRegistry moduleRegistry,
        IDomainService domainService,
        DomainContext domainContext,
        ILogger<ModuleStateSynchronizationService> logger)
    {
        _moduleRegistry = moduleRegistry;
        _domainService = domainService;
        _domainContext = domainContext;
        _logger = logger;
    }

    /// <summary>
    /// Synchronizes all module states based on the current configuration.
    /// Call this method after platform configuration is loaded.
    /// </summary>
    public async Task SynchronizeModuleStatesAsync()
    {
        _logger.LogInformation("Synchronizing module states with configuration...");

        HashSet<string> enabledModuleIds;

        // Branch order matters: platform admin mode wins even when multi-domain mode is also set.
        // Multi-domain mode without a domain id falls through to the single-domain default.
        if (_domainContext.IsPlatformAdminMode)
        {
            // Platform Admin mode: use EnabledModuleIds
            var platformConfig = await _domainService.GetPlatformConfigurationAsync();
            // A null configuration or a null list gives an empty set, which disables every module
            // that is not platform-admin-only. Names match regardless of case, so "Reports" in the
            // list matches a module named "reports".
            enabledModuleIds = new HashSet<string>(
                platformConfig?.EnabledModuleIds ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            
            _logger.LogDebug("Platform Admin mode: {Count} modules enabled in config", enabledModuleIds.Count);
        }
        else if (_domainContext.IsMultiDomainMode && !string.IsNullOrEmpty(_domainContext.DomainId))
        {
            // Domain mode: use domain's EnabledModuleIds
            enabledModuleIds = new HashSet<string>(
                _domainService.GetEnabledModulesForDomain(_domainContext.DomainId),
                StringComparer.OrdinalIgnoreCase);
            
            _logger.LogDebug("Domain '{Domain}': {Count} modules enabled in config", 
                _domainContext.DomainId, enabledModuleIds.Count);
        }
        else
        {
            // Single-domain mode: enable all non-platform modules by default
            enabledModuleIds = new HashSet<string>(
                _moduleRegistry.Modules.Values
                    .Where(m => !m.IsPlatformAdminOnly)
                    .Select(m => m.Name),
                StringComparer.OrdinalIgnoreCase);
            
            _logger.LogDebug("Single-domain mode: enabling all {Count} non-platform modules", enabledModuleIds.Count);
        }

        var changedToEnabled = 0;
        var changedToDisabled = 0;

        foreach (var module in _moduleRegistry.Modules.Values)
        {
            var moduleName = module.Name;

            // Platform-only modules are always enabled
            if (module.IsPlatformAdminOnly)
            {
                // Only a module that is off is touched, so an already enabled one causes no event
                // or log entry.
                if (!module.Enabled)
                {
                    _moduleRegistry.SetModuleState(moduleName, true);
                    changedToEnabled++;
                    _logger.LogDebug("Enabled platform-only module: {ModuleName}", moduleName);
                }
                continue;
            }

            // Any registered module whose name is missing from the set is disabled, including
            // modules the configuration never mentions.
            var shouldBeEnabled = enabledModuleIds.Contains(moduleName);
            
            if (module.Enabled != shouldBeEnabled)
            {
                // The boolean result of SetModuleState is not read; the counters below assume the
                // change took effect.
                _moduleRegistry.SetModuleState(moduleName, shouldBeEnabled);
                
                if (shouldBeEnabled)
                {
                    changedToEnabled++;
                    _logger.LogDebug("Enabled module: {ModuleName}", moduleName);
                }
                else
                {
                    changedToDisabled++;
                    _logger.LogDebug("Disabled module: {ModuleName}", moduleName);
                }
            }
        }

        // These totals are read from the registry after the loop, so they describe the final state
        // rather than the changes counted above.
        _logger.LogInformation(
            "Module state sync complete: {Enabled} enabled, {Disabled} disabled, {Total} total",
            _moduleRegistry.EnabledCount,
            _moduleRegistry.Count - _moduleRegistry.EnabledCount,
            _moduleRegistry.Count);

        if (changedToEnabled > 0 || changedToDisabled > 0)
        {
            _logger.LogInformation(
                "Changed {EnabledCount} modules to enabled and {DisabledCount} modules to disabled",
                changedToEnabled, changedToDisabled);
        }
    }
}
