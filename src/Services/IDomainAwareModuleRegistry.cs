/*
 * Declares the contract callers use to look up app modules by name, list the enabled ones, and
 * gather endpoints, widgets, site-builder blocks, recipes and metadata. Implementations decide
 * what each returns.
 */
using System.Collections.Generic;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services
{
    public interface IDomainAwareModuleRegistry
    {
        IEnumerable<IAppModule> GetEnabledModules();
        IAppModule GetModule(string moduleName);
        IEnumerable<ModuleEndPoint> GetAllEndPoints();
        IEnumerable<ModuleWidget> GetAllWidgets();
        IEnumerable<SiteBuilderBlock> GetAllSiteBuilderBlocks();
        IEnumerable<SiteBuilderRecipe> GetAllRecipes();
        bool IsModuleEnabled(string moduleName);
        ModuleMetadata GetModuleMetadata(string moduleName);
    }
}
