using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Watches the modules folder for module DLLs being written or replaced: a top-level
/// <c>{dir}/{name}.dll</c> or a folder module <c>{dir}/{name}/{name}.dll</c>. A burst of writes to
/// one file raises one request once the file has been quiet for a moment.
/// </summary>
public class ModuleHotReloadService : IModuleHotReloadService, IDisposable
{
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);
    private readonly ILogger<ModuleHotReloadService> _logger;
    private readonly ModuleRegistry _registry;
    private readonly string _modulesPath;
    private readonly ConcurrentDictionary<string, Timer> _pending = new();
    private FileSystemWatcher? _watcher;

    public event EventHandler<ModuleReloadEventArgs>? ModuleReloadRequested;

    public ModuleHotReloadService(ILogger<ModuleHotReloadService> logger, ModuleRegistry registry, string modulesPath)
    {
        _logger = logger;
        _registry = registry;
        _modulesPath = Path.GetFullPath(modulesPath);
    }

    public void StartWatching()
    {
        if (_watcher != null)
            return;
        Directory.CreateDirectory(_modulesPath);
        _watcher = new FileSystemWatcher(_modulesPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        _watcher.Created += (_, e) => OnFileChanged(e.FullPath);
        _watcher.Changed += (_, e) => OnFileChanged(e.FullPath);
        _watcher.Renamed += (_, e) => OnFileChanged(e.FullPath);
        _watcher.EnableRaisingEvents = true;
        _logger.LogInformation("Watching {Path} for module changes", _modulesPath);
    }

    public void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
        foreach (var timer in _pending.Values)
            timer.Dispose();
        _pending.Clear();
    }

    public Task ReloadModuleAsync(string moduleName)
    {
        var assemblyName = _registry.ModuleMetadata.GetValueOrDefault(moduleName)?.AssemblyName ?? moduleName;
        ModuleReloadRequested?.Invoke(this, new ModuleReloadEventArgs(assemblyName, null));
        return Task.CompletedTask;
    }

    private void OnFileChanged(string path)
    {
        // A module folder copied in whole may hold its DLL before the folder itself is watched.
        if (Directory.Exists(path))
            path = Path.Combine(path, Path.GetFileName(path) + ".dll");
        if (!path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return;
        var name = Path.GetFileNameWithoutExtension(path);
        var folder = Path.GetDirectoryName(path)!;
        var isTopLevel = folder == _modulesPath;
        var isModuleFolder = Path.GetFileName(folder) == name && Path.GetDirectoryName(folder) == _modulesPath;
        if (!isTopLevel && !isModuleFolder)
            return;

        // Each new event for the file restarts its quiet period.
        _pending.AddOrUpdate(path,
            p => new Timer(_ => Raise(p, name), null, Quiet, Timeout.InfiniteTimeSpan),
            (p, timer) => { timer.Change(Quiet, Timeout.InfiniteTimeSpan); return timer; });
    }

    private void Raise(string path, string name)
    {
        if (_pending.TryRemove(path, out var timer))
            timer.Dispose();
        _logger.LogInformation("Module file changed: {Path}", path);
        ModuleReloadRequested?.Invoke(this, new ModuleReloadEventArgs(name, path));
    }

    public void Dispose() => StopWatching();
}

/// <summary>
/// A module reload request: the module's assembly name and, for a file change, the DLL written.
/// </summary>
public class ModuleReloadEventArgs : EventArgs
{
    public ModuleReloadEventArgs(string assemblyName, string? assemblyPath)
    {
        AssemblyName = assemblyName;
        AssemblyPath = assemblyPath;
    }

    public string AssemblyName { get; }
    /// <summary>Null for a reload asked for by name.</summary>
    public string? AssemblyPath { get; }
}
