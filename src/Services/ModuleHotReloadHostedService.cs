/*
 * Subscribes to the watcher's reload requests for as long as the host runs and turns each request
 * into calls on a ModuleLoader. StartAsync attaches the handler and then starts watching;
 * StopAsync stops watching and then detaches it. Requests may be raised on other threads, so a
 * one-slot semaphore handles them one at a time, each with its own DI scope. For each request,
 * modules already registered from the assembly are either reloaded in place or unloaded and loaded
 * again, and the assembly is loaded if it is new. Failures are logged and not rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Watches the modules folder while the host runs and serves reload requests through the
/// <see cref="ModuleLoader"/>: a module that is loaded is reloaded, a new module DLL is loaded.
/// </summary>
public class ModuleHotReloadHostedService : IHostedService
{
    private readonly IModuleHotReloadService _hotReload;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ModuleRegistry _registry;
    private readonly ILogger<ModuleHotReloadHostedService> _logger;
    /// <summary>
    /// Only one HandleAsync runs at a time, so a later request waits instead of interleaving its
    /// unloads and loads with an earlier one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ModuleHotReloadHostedService(
        IModuleHotReloadService hotReload,
        IServiceScopeFactory scopeFactory,
        ModuleRegistry registry,
        ILogger<ModuleHotReloadHostedService> logger)
    {
        _hotReload = hotReload;
        _scopeFactory = scopeFactory;
        _registry = registry;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The handler is attached before watching starts, so no request raised as soon as the
        // watcher is enabled goes unheard.
        _hotReload.ModuleReloadRequested += OnReloadRequested;
        _hotReload.StartWatching();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _hotReload.StopWatching();
        _hotReload.ModuleReloadRequested -= OnReloadRequested;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Event handlers must return void, so the work is awaited here; without the catch, an
    /// exception from async void would be rethrown on the thread pool and could end the process.
    /// </summary>
    private async void OnReloadRequested(object? sender, ModuleReloadEventArgs e)
    {
        try
        {
            await HandleAsync(e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hot reload of {Assembly} failed", e.AssemblyName);
        }
    }

    private async Task HandleAsync(ModuleReloadEventArgs e)
    {
        await _gate.WaitAsync();
        try
        {
            // The loader comes from a fresh scope that is disposed when this request ends.
            using var scope = _scopeFactory.CreateScope();
            var loader = scope.ServiceProvider.GetRequiredService<ModuleLoader>();
            // This can hold several module names from one assembly, or none for a DLL not seen
            // before.
            var loaded = _registry.ModuleMetadata
                .Where(m => m.Value.AssemblyName == e.AssemblyName)
                .Select(m => m.Key)
                .ToList();
            // AssemblyPath is null for a reload asked for by name, which leaves folder null and
            // inOwnFolder false.
            var folder = e.AssemblyPath == null ? null : Path.GetDirectoryName(e.AssemblyPath);
            // For modules/Sales/Sales.dll the folder is modules/Sales, whose name equals the
            // assembly name Sales, so this is true; for modules/Sales.dll the folder name is
            // modules, so it is false.
            var inOwnFolder = folder != null && Path.GetFileName(folder) == e.AssemblyName;

            // A loaded top-level DLL, or a reload by name, is reloaded module by module in place.
            if (loaded.Count > 0 && !inOwnFolder)
            {
                foreach (var moduleName in loaded)
                    await loader.ReloadModuleAsync(moduleName);
                return;
            }

            // A folder module, or an assembly with nothing loaded yet, is first unloaded and then
            // loaded afresh. A by-name request for an assembly with no loaded modules does
            // nothing.
            foreach (var moduleName in loaded)
                await loader.UnloadModuleAsync(moduleName);
            if (inOwnFolder)
                await loader.LoadModuleFromDirectoryAsync(folder!, e.AssemblyName);
            else if (e.AssemblyPath != null)
                await loader.LoadModuleFromAssemblyAsync(e.AssemblyPath);
        }
        finally
        {
            // Releasing in finally keeps a failed load from holding the gate and blocking every
            // later request.
            _gate.Release();
        }
    }
}
