namespace MelnoLia.AMS.Services;

/// <summary>
/// Service for hot-reloading modules in development mode.
/// Watches for changes to module DLL files and triggers reload.
/// </summary>
public interface IModuleHotReloadService
{
    /// <summary>
    /// Starts watching for module changes
    /// </summary>
    void StartWatching();
    
    /// <summary>
    /// Stops watching for module changes
    /// </summary>
    void StopWatching();
    
    /// <summary>
    /// Event triggered when a module needs to be reloaded
    /// </summary>
    event EventHandler<ModuleReloadEventArgs>? ModuleReloadRequested;
    
    /// <summary>
    /// Manually triggers a reload for a specific module
    /// </summary>
    /// <param name="moduleName">Module name to reload</param>
    Task ReloadModuleAsync(string moduleName);
}
