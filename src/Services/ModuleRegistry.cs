using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using System.Collections.Concurrent;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Service for managing the registration and lifecycle of modules.
/// </summary>
public class ModuleRegistry : IDisposable, IAsyncDisposable
{
    private readonly ILogger<ModuleRegistry> _logger;
    /// <summary>
    /// Modules are keyed by their Name with the default ordinal comparer, so names differing only
    /// in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAppModule> _modules = new();
    private readonly ConcurrentDictionary<string, ModuleMetadata> _moduleMetadata = new();
    private readonly List<IDisposable> _moduleDisposables = new();
    private bool _disposed;

    /// <summary>
    /// Event raised when a module is registered.
    /// </summary>
    public event EventHandler<ModuleEventArgs>? ModuleRegistered;

    /// <summary>
    /// Event raised when a module is unregistered.
    /// </summary>
    public event EventHandler<ModuleEventArgs>? ModuleUnregistered;

    /// <summary>
    /// Event raised when a module state changes.
    /// </summary>
    public event EventHandler<ModuleEventArgs>? ModuleStateChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="ModuleRegistry"/> class.
    /// </summary>
    public ModuleRegistry(ILogger<ModuleRegistry> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets all registered modules.
    /// </summary>
    public IReadOnlyDictionary<string, IAppModule> Modules => _modules;

    /// <summary>
    /// Gets all module metadata.
    /// </summary>
    public IReadOnlyDictionary<string, ModuleMetadata> ModuleMetadata => _moduleMetadata;

    /// <summary>
    /// Registers a module with the registry.
    /// </summary>
    public bool RegisterModule(IAppModule module, ModuleMetadata? metadata = null)
    {
        if (module == null)
        {
            throw new ArgumentNullException(nameof(module));
        }

        var moduleName = module.Name;

        // A duplicate name is refused with false and a warning; the module already registered
        // stays in place and the new one is not disposed here.
        if (_modules.ContainsKey(moduleName))
        {
            _logger.LogWarning("Module '{ModuleName}' is already registered", moduleName);
            return false;
        }

        // TryAdd still decides the race: if another thread adds the same name after the check
        // above, this returns false and skips the rest.
        if (_modules.TryAdd(moduleName, module))
        {
            // Ensure endpoints have the module name set
            if (module.EndPoints != null)
            {
                foreach (var endpoint in module.EndPoints)
                {
                    // Only blank module names are filled in, so an endpoint that already names
                    // another module keeps that name.
                    if (string.IsNullOrEmpty(endpoint.ModuleName))
                    {
                        endpoint.ModuleName = moduleName;
                    }
                }
            }

            // Store metadata if provided
            if (metadata != null)
            {
                _moduleMetadata[moduleName] = metadata;
            }
            else
            {
                // Create basic metadata from module
                _moduleMetadata[moduleName] = new ModuleMetadata
                {
                    Name = moduleName,
                    Version = module.Version,
                    Description = module.Description
                };
            }

            _logger.LogInformation("Module '{ModuleName}' registered successfully", moduleName);
            // The event gets the caller's metadata, which is null when the basic metadata was
            // built here, even though the dictionary now holds an entry.
            ModuleRegistered?.Invoke(this, new ModuleEventArgs(module, metadata));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unregisters a module from the registry.
    /// </summary>
    public async Task<bool> UnregisterModuleAsync(string moduleName)
    {
        if (string.IsNullOrEmpty(moduleName))
        {
            throw new ArgumentNullException(nameof(moduleName));
        }

        if (_modules.TryRemove(moduleName, out var module))
        {
            // Metadata is removed before disposal, so handlers of ModuleUnregistered already see
            // the module gone from both dictionaries.
            _moduleMetadata.TryRemove(moduleName, out var metadata);

            // Dispose the module
            try
            {
                await module.DisposeAsync();
                _logger.LogInformation("Module '{ModuleName}' unregistered and disposed", moduleName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing module '{ModuleName}'", moduleName);
            }

            ModuleUnregistered?.Invoke(this, new ModuleEventArgs(module, metadata));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets a specific module by name.
    /// </summary>
    public IAppModule? GetModule(string moduleName)
    {
        return _modules.TryGetValue(moduleName, out var module) ? module : null;
    }

    /// <summary>
    /// Gets a module by type.
    /// </summary>
    public T? GetModule<T>() where T : class, IAppModule
    {
        return _modules.Values.OfType<T>().FirstOrDefault();
    }

    /// <summary>
    /// Gets all modules of a specific type.
    /// </summary>
    public IEnumerable<T> GetModules<T>() where T : class, IAppModule
    {
        return _modules.Values.OfType<T>();
    }

    /// <summary>
    /// Gets all enabled modules.
    /// </summary>
    public IEnumerable<IAppModule> GetEnabledModules()
    {
        return _modules.Values.Where(m => m.Enabled);
    }

    /// <summary>
    /// Enables or disables a module.
    /// </summary>
    public bool SetModuleState(string moduleName, bool enabled)
    {
        if (_modules.TryGetValue(moduleName, out var module))
        {
            // Setting the state a module already has returns false and raises no event, so callers
            // and handlers see only real changes.
            if (module.Enabled != enabled)
            {
                module.Enabled = enabled;
                _logger.LogInformation("Module '{ModuleName}' {State}", 
                    moduleName, enabled ? "enabled" : "disabled");
                
                ModuleStateChanged?.Invoke(this, new ModuleEventArgs(module, _moduleMetadata.GetValueOrDefault(moduleName)));
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gets all endpoints from enabled modules.
    /// </summary>
    public IEnumerable<ModuleEndPoint> GetAllEndPoints()
    {
        // The query is lazy: Enabled is read while the caller enumerates, not when this method is
        // called.
        return GetEnabledModules()
            .SelectMany(m => m.EndPoints ?? Enumerable.Empty<ModuleEndPoint>());
    }

    /// <summary>
    /// Gets endpoints of a specific type from all enabled modules.
    /// </summary>
    public IEnumerable<ModuleEndPoint> GetEndPointsByType(EndPointType type)
    {
        return GetAllEndPoints().Where(ep => ep.Type == type);
    }

    /// <summary>
    /// Gets all widgets from enabled modules.
    /// </summary>
    public IEnumerable<ModuleWidget> GetAllWidgets()
    {
        // A widget shows only when both its module and the widget itself are enabled.
        return GetEnabledModules()
            .SelectMany(m => m.Widgets ?? Enumerable.Empty<ModuleWidget>())
            .Where(w => w.Enabled);
    }

    /// <summary>
    /// Gets widgets by category.
    /// </summary>
    public IEnumerable<ModuleWidget> GetWidgetsByCategory(string category)
    {
        return GetAllWidgets().Where(w => w.Category == category);
    }

    /// <summary>
    /// Checks if a module is registered.
    /// </summary>
    public bool IsModuleRegistered(string moduleName)
    {
        return _modules.ContainsKey(moduleName);
    }

    /// <summary>
    /// Gets the count of registered modules.
    /// </summary>
    public int Count => _modules.Count;

    /// <summary>
    /// Gets the count of enabled modules.
    /// </summary>
    public int EnabledCount => _modules.Values.Count(m => m.Enabled);

    /// <summary>
    /// Disposes the registry and all modules.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Asynchronously disposes the registry and all modules.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Modules are awaited in DisposeAsyncCore, then Dispose(false) only sets the disposed flag
        // without touching modules again.
        await DisposeAsyncCore().ConfigureAwait(false);
        Dispose(false);
        GC.SuppressFinalize(this);
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        foreach (var module in _modules.Values)
        {
            try
            {
                // Each module is awaited in turn, and a failure is logged so the remaining modules
                // are still disposed.
                await module.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing module '{ModuleName}'", module.Name);
            }
        }

        _modules.Clear();
        _moduleMetadata.Clear();

        foreach (var disposable in _moduleDisposables)
        {
            disposable?.Dispose();
        }
        _moduleDisposables.Clear();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                foreach (var module in _modules.Values)
                {
                    try
                    {
                        // The returned task is discarded, so synchronous Dispose does not wait for
                        // modules to finish and errors raised after the first await are not logged
                        // here.
                        _ = module.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error disposing module '{ModuleName}'", module.Name);
                    }
                }

                _modules.Clear();
                _moduleMetadata.Clear();

                foreach (var disposable in _moduleDisposables)
                {
                    disposable?.Dispose();
                }
                _moduleDisposables.Clear();
            }
            _disposed = true;
        }
    }
}

/// <summary>
/// Event arguments for module events.
/// </summary>
public class ModuleEventArgs : EventArgs
{
    /// <summary>
    /// Gets the module.
    /// </summary>
    public IAppModule Module { get; }

    /// <summary>
    /// Gets the module metadata.
    /// </summary>
    public ModuleMetadata? Metadata { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ModuleEventArgs"/> class.
    /// </summary>
    public ModuleEventArgs(IAppModule module, ModuleMetadata? metadata = null)
    {
        Module = module ?? throw new ArgumentNullException(nameof(module));
        Metadata = metadata;
    }
}
