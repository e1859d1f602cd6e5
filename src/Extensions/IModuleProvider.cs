/*
 * Declares lookups for modules (all, enabled, or by name) and for module endpoints and widgets.
 */
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Extensions;

public interface IModuleProvider
{
    IEnumerable<IAppModule> GetModules(); 
    IEnumerable<IAppModule> GetEnabledModules(); 
    IAppModule? GetModule(string name); 
    IEnumerable<ModuleEndPoint> GetEndPoints();
    IEnumerable<ModuleWidget> GetWidgets();
}
