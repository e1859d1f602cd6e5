using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Injectable service for registering and checking runtime-loaded modules
/// with the host.
/// </summary>
public interface IHostModuleRegistrar
{
    /// <summary>Registers a runtime-loaded module instance + its metadata.
    /// Returns whether the registration was accepted.</summary>
    bool Register(IAppModule module, ModuleMetadata metadata);
    /// <summary>
    /// Lets a caller check for a module id before registering it, because Register can turn down a
    /// registration.
    /// </summary>
    bool IsRegistered(string moduleId);
    /// <summary>Removes a module registered under the name; returns whether one was removed.</summary>
    Task<bool> UnregisterAsync(string moduleName);
}
