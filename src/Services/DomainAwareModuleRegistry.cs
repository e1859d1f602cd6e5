/*
 * Narrows a global module registry to what the current domain context may see. Visibility is
 * decided by GetEnabledModules and IsModuleEnabled, which branch on three context flags:
 * single-domain mode hides platform-admin-only modules, platform-admin mode shows those plus
 * modules named by a loaded platform configuration, and a tenant domain uses its enabled-module
 * list. Endpoints, widgets and site-builder blocks are drawn from the filtered module list, while
 * recipes come from every provider unfiltered.
 */
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

public class DomainAwareModuleRegistry : IDomainAwareModuleRegistry
{
    private readonly ModuleRegistry _globalRegistry;
    private readonly DomainContext _domainContext;
    private readonly IDomainService _domainService;
    private readonly IEnumerable<ISiteBuilderRecipeProvider> _recipeProviders;

    public DomainAwareModuleRegistry(
        ModuleRegistry globalRegistry,
        DomainContext domainContext,
        IDomainService domainService,
        IEnumerable<ISiteBuilderRecipeProvider> recipeProviders)
    {
        _globalRegistry = globalRegistry;
        _domainContext = domainContext;
        _domainService = domainService;
        _recipeProviders = recipeProviders;
    }

    public IEnumerable<IAppModule> GetEnabledModules()
    {
        var allEnabled = _globalRegistry.GetEnabledModules();

        if (!_domainContext.IsMultiDomainMode)
        {
            return allEnabled.Where(m => !m.IsPlatformAdminOnly);
        }

        if (_domainContext.IsPlatformAdminMode)
        {
            // When the platform configuration is not loaded, only platform-admin-only modules are
            // returned here.
            var platformModules = _domainContext.EnabledModuleIds.ToHashSet();
            return allEnabled.Where(m => m.IsPlatformAdminOnly || 
                (_domainContext.IsPlatformConfigurationLoaded && platformModules.Contains(m.Name)));
        }

        var domainEnabledModules = GetDomainEnabledModuleIds().ToList();
        
        // An empty domain list means no restriction, so the domain sees every enabled non-admin
        // module.
        if (!domainEnabledModules.Any())
        {
            return allEnabled.Where(m => !m.IsPlatformAdminOnly);
        }

        // Settings stays visible even when the domain list omits it, unless it is
        // platform-admin-only.
        var coreModules = new HashSet<string> { "Settings" };
        return allEnabled.Where(m =>
            (domainEnabledModules.Contains(m.Name) || coreModules.Contains(m.Name)) &&
            !m.IsPlatformAdminOnly);
    }

    public IAppModule? GetModule(string moduleName)
    {
        // Returns null for modules this context filters out, not only for unknown names.
        if (!IsModuleEnabled(moduleName))
            return null;
        
        return _globalRegistry.GetModule(moduleName);
    }

    public IEnumerable<ModuleEndPoint> GetAllEndPoints()
    {
        return GetEnabledModules()
            .Where(m => m.EndPoints != null)
            .SelectMany(m => m.EndPoints!)
            .Where(ep => _domainContext.IsPlatformAdminMode || !ep.IsPlatformAdminOnly)
            .OrderBy(e => e.Order);
    }

    public IEnumerable<ModuleWidget> GetAllWidgets()
    {
        return GetEnabledModules()
            .Where(m => m.Widgets != null)
            .SelectMany(m => m.Widgets!)
            .Where(w => w.Enabled);
    }

    public IEnumerable<SiteBuilderBlock> GetAllSiteBuilderBlocks()
    {
        return GetEnabledModules()
            .OfType<ISiteBuilderContributor>()
            .SelectMany(m => m.GetSiteBuilderBlocks());
    }

    public IEnumerable<SiteBuilderRecipe> GetAllRecipes()
    {
        return _recipeProviders.SelectMany(p => p.GetSiteBuilderRecipes());
    }

    public bool IsModuleEnabled(string moduleName)
    {
        var module = _globalRegistry.GetModule(moduleName);
        // The Enabled flag is checked here because this path reads the global registry directly
        // rather than its enabled list.
        if (module == null || !module.Enabled)
            return false;

        // Admin-only modules depend on platform-admin mode alone, before any domain list is
        // consulted.
        if (module.IsPlatformAdminOnly)
            return _domainContext.IsPlatformAdminMode;

        if (!_domainContext.IsMultiDomainMode)
            return true;

        if (_domainContext.IsPlatformAdminMode)
        {
            if (!_domainContext.IsPlatformConfigurationLoaded)
                return false;
            return _domainContext.EnabledModuleIds.Contains(moduleName);
        }

        // The same list as GetEnabledModules: the context's own, else the domain service's.
        var domainEnabledModules = GetDomainEnabledModuleIds().ToList();
        
        // Matches GetEnabledModules: with no list, every enabled non-admin module counts as
        // enabled.
        if (!domainEnabledModules.Any())
            return true;

        return domainEnabledModules.Contains(moduleName);
    }

    public ModuleMetadata? GetModuleMetadata(string moduleName)
    {
        if (!IsModuleEnabled(moduleName))
            return null;
            
        // A visible module with no metadata entry still yields null.
        return _globalRegistry.ModuleMetadata.TryGetValue(moduleName, out var metadata) ? metadata : null;
    }

    private IEnumerable<string> GetDomainEnabledModuleIds()
    {
        // The context's own list wins when it has any entries; the domain service is asked only
        // when it is empty.
        if (_domainContext.EnabledModuleIds.Any())
        {
            return _domainContext.EnabledModuleIds;
        }

        return _domainService.GetEnabledModulesForDomain(_domainContext.DomainId);
    }
}
