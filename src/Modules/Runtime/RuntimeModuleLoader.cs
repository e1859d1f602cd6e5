using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Loads a runtime module package: verifies its SHA-256 and Ed25519 signature,
/// extracts the DLLs into a temp directory, loads the entry assembly into a
/// collectible <see cref="AssemblyLoadContext"/>, instantiates and initializes
/// the <see cref="IAppModule"/> and registers it with the host.
/// <para>
/// Loading the same module id at the same version again is a no-op; a different
/// version is rejected until the loaded one is unloaded.
/// </para>
/// </summary>
public sealed class RuntimeModuleLoader : IRuntimeModuleLoader
{
    private readonly IHostModuleRegistrar _registrar;
    private readonly RuntimeModuleVerifier _verifier;
    private readonly ILogger _logger;
    /// <summary>
    /// A fresh GUID per loader instance keeps extraction folders of separate instances or processes
    /// from colliding.
    /// </summary>
    private readonly string _baseDir = Path.Combine(Path.GetTempPath(), "melnolia-runtime-modules", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Module ids are compared case-insensitively, so "Foo" and "foo" count as the same module.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Version, AssemblyLoadContext Alc, string Name)> _loaded = new(StringComparer.OrdinalIgnoreCase);

    public RuntimeModuleLoader(
        IHostModuleRegistrar registrar,
        RuntimeModuleVerifier verifier,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(registrar);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(logger);
        _registrar = registrar;
        _verifier = verifier;
        _logger = logger;
    }

    public async Task<RuntimeLoadResult> LoadAsync(RuntimeModulePackage package, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(package);

        // 1. Verify signature + SHA-256 (offline Ed25519).
        if (!_verifier.Verify(package.Bytes, package.Sha256, package.Signature))
        {
            _logger.LogWarning("Signature verification failed for package {ModuleId}", package.ModuleId);
            return new RuntimeLoadResult(false, null, "signature verification failed");
        }

        // 2. Idempotency: same module id + same version already loaded → return OK without re-extracting.
        if (_loaded.TryGetValue(package.ModuleId, out var existing))
        {
            // Versions are compared ordinally and case-sensitively, unlike module ids.
            if (existing.Version == package.Version)
            {
                _logger.LogInformation(
                    "Module {ModuleId} v{Version} is already loaded; skipping duplicate.",
                    package.ModuleId, package.Version);
                return new RuntimeLoadResult(true, package.ModuleId, null);
            }

            _logger.LogWarning(
                "Module {ModuleId} already loaded at v{Old}; unload it before loading v{New}.",
                package.ModuleId, existing.Version, package.Version);
            return new RuntimeLoadResult(false, package.ModuleId,
                $"module already loaded at version {existing.Version}; unload before loading {package.Version}");
        }

        // Also guard against double-registration if the in-memory cache was lost.
        if (_registrar.IsRegistered(package.ModuleId))
        {
            _logger.LogInformation(
                "Module {ModuleId} already registered in host registry; skipping duplicate.",
                package.ModuleId);
            return new RuntimeLoadResult(true, package.ModuleId, null);
        }

        // 3. Extract into a unique temp dir.
        var entryDir = Path.Combine(_baseDir, package.ModuleId, package.Version);
        // Clean up any previous extraction for the same ID first.
        if (Directory.Exists(entryDir))
        {
            // A stale DLL that cannot be deleted makes the overwrite during extraction fail, which
            // is reported as an extraction failure.
            try { Directory.Delete(entryDir, recursive: true); }
            catch { /* best-effort; if it fails we'll just fail to overwrite the DLL */ }
        }
        Directory.CreateDirectory(entryDir);

        try
        {
            ExtractNupkg(package.Bytes, entryDir);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract .nupkg for {ModuleId}", package.ModuleId);
            return new RuntimeLoadResult(false, null, $"extraction failed: {ex.Message}");
        }

        // 4. Locate entry DLL: the one whose name matches the moduleId (last segment), or the first DLL found.
        var entryDll = FindEntryDll(entryDir, package.ModuleId);
        if (entryDll is null)
        {
            _logger.LogError("No entry DLL found in extracted package {ModuleId}", package.ModuleId);
            return new RuntimeLoadResult(false, null, "no entry DLL found in package");
        }

        // 5. Load into an isolated AssemblyLoadContext.
        AssemblyLoadContext? alc = null;
        Assembly asm;
        try
        {
            // The context probes only the entry DLL's directory for private dependencies.
            alc = CreateLoadContext(package.ModuleId, Path.GetDirectoryName(entryDll)!);
            asm = alc.LoadFromAssemblyPath(entryDll);
        }
        catch (Exception ex)
        {
            alc?.Unload();
            _logger.LogError(ex, "Failed to load assembly {Dll} for {ModuleId}", entryDll, package.ModuleId);
            return new RuntimeLoadResult(false, null, $"assembly load failed: {ex.Message}");
        }

        // 6. Find IAppModule implementation.
        Type? moduleType;
        try
        {
            moduleType = asm.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IAppModule).IsAssignableFrom(t));
        }
        catch (ReflectionTypeLoadException rtle)
        {
            // Some types couldn't load (e.g. missing optional dependency); pick from the survivors.
            moduleType = rtle.Types.Where(t => t != null && t.IsClass && !t.IsAbstract && typeof(IAppModule).IsAssignableFrom(t)).FirstOrDefault();
        }

        if (moduleType is null)
        {
            // Every failure after the context is created unloads it so the collectible context can
            // be reclaimed.
            alc.Unload();
            _logger.LogWarning("No IAppModule implementation found in {Dll}", entryDll);
            return new RuntimeLoadResult(false, null, "no IAppModule implementation found in assembly");
        }

        // 7. Build a per-module service collection + provider (logging only) used to
        //    construct the module and passed on in its ModuleContext.
        var moduleServices = new ServiceCollection();
        // The module's container holds only logging; constructor parameters of any other type make
        // CreateInstance throw.
        moduleServices.AddLogging();

        var moduleProvider = moduleServices.BuildServiceProvider();
        IAppModule? module;
        try
        {
            module = ActivatorUtilities.CreateInstance(moduleProvider, moduleType) as IAppModule;
        }
        catch (Exception ex)
        {
            alc.Unload();
            moduleProvider.Dispose();
            _logger.LogError(ex, "Failed to instantiate {Type}", moduleType.FullName);
            return new RuntimeLoadResult(false, null, $"instantiation failed: {ex.Message}");
        }

        if (module is null)
        {
            alc.Unload();
            moduleProvider.Dispose();
            return new RuntimeLoadResult(false, null, "ActivatorUtilities.CreateInstance returned null");
        }

        // 8. Initialize + register through the host registrar.
        try
        {
            var metadata = BuildMetadata(package, moduleType);

            // Create a proper ModuleContext bound to our per-module provider.
            var moduleContext = BuildModuleContext(metadata, moduleServices, moduleProvider);
            await module.InitializeAsync(moduleContext).ConfigureAwait(false);

            // The module is cached only after InitializeAsync and registration both finish; a
            // failure in either leaves no cache entry.
            if (!_registrar.Register(module, metadata))
            {
                alc.Unload();
                moduleProvider.Dispose();
                return new RuntimeLoadResult(false, null, $"registration of {module.Name} refused by the host");
            }
            _loaded[package.ModuleId] = (package.Version, alc, module.Name);

            _logger.LogInformation(
                "Loaded and registered module {Name} v{Version} from {ModuleId}",
                module.Name, module.Version, package.ModuleId);
            return new RuntimeLoadResult(true, module.Name, null);
        }
        catch (Exception ex)
        {
            alc.Unload();
            moduleProvider.Dispose();
            _logger.LogError(ex, "Initialization failed for {ModuleId}", package.ModuleId);
            return new RuntimeLoadResult(false, null, $"initialization failed: {ex.Message}");
        }

    }

    public async Task<bool> UnloadAsync(string moduleId, CancellationToken ct)
    {
        if (!_loaded.TryGetValue(moduleId, out var entry)) return false;
        // The host lets go of the module first, so loading the id again loads it anew.
        await _registrar.UnregisterAsync(entry.Name);
        // Best-effort unload — if other code still references the assembly the GC
        // will collect later; we never block the host.
        try { entry.Alc.Unload(); }
        catch (Exception ex) { _logger.LogWarning(ex, "ALC unload for {ModuleId} threw; GC will still collect it.", moduleId); }
        // Removed from the cache even if Unload threw, so the same id can be loaded again
        // afterwards.
        _loaded.TryRemove(moduleId, out _);
        _logger.LogInformation("Unloaded runtime module {ModuleId}", moduleId);
        return true;
    }

    private static void ExtractNupkg(byte[] bytes, string destDir)
    {
        using var ms = new MemoryStream(bytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
        foreach (var entry in zip.Entries)
        {
            // NuGet packages keep their payload under lib/ — those DLLs are extracted flat into destDir.
            if (entry.FullName.StartsWith("lib/", StringComparison.OrdinalIgnoreCase)
                || entry.FullName.StartsWith("lib\\", StringComparison.OrdinalIgnoreCase))
            {
                // Files are extracted flat by file name, so equal names under different lib/
                // target folders overwrite each other and the last entry wins.
                if (entry.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) // only DLLs (no PDBs, no deps manifests)
                {
                    var filename = Path.GetFileName(entry.FullName);
                    if (!string.IsNullOrEmpty(filename))
                    {
                        var outPath = Path.Combine(destDir, filename);
                        entry.ExtractToFile(outPath, overwrite: true);
                    }
                }
            }
        }
    }

    private static string? FindEntryDll(string dir, string moduleId)
    {
        var dlls = Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories);
        if (dlls.Length == 0) return null;

        var simpleName = moduleId.Contains('.') ? moduleId.Split('.').Last() : moduleId;
        // Exact id match or last dotted segment, e.g. "Acme.Reports" matches "Acme.Reports.dll" or
        // "Reports.dll"; otherwise whichever DLL the directory listing returns first.
        return dlls.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), moduleId, StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(Path.GetFileNameWithoutExtension(p), simpleName, StringComparison.OrdinalIgnoreCase))
               ?? dlls[0];
    }

    private static AssemblyLoadContext CreateLoadContext(string moduleId, string moduleDir)
    {
        return new RuntimeModuleLoadContext(moduleId, moduleDir);
    }

    private static ModuleMetadata BuildMetadata(RuntimeModulePackage pkg, Type moduleType) =>
        new()
        {
            Name = pkg.ModuleId,
            Version = TryParseVersion(pkg.Version),
            AssemblyName = moduleType.Assembly.GetName().Name!,
            TypeName = moduleType.FullName,
        };

    private static ModuleContext BuildModuleContext(ModuleMetadata metadata, IServiceCollection moduleServices, IServiceProvider provider)
    {
        var loggerFactory = provider.GetService<ILoggerFactory>() ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
        return new ModuleContext(provider,
            new ConfigurationManager(),
            loggerFactory,
            metadata,
            Path.GetTempPath(),
            moduleServices,
            false,
            default);
    }

    private static Version TryParseVersion(string raw) =>
        Version.TryParse(raw.Contains('-') ? raw[..raw.IndexOf('-')] : raw, out var v) ? v : new Version(1, 0, 0);
}

/// <summary>
/// Collectible load context: shared framework/host assemblies come from the default
/// context, everything else from the module's directory.
/// </summary>
internal sealed class RuntimeModuleLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// "Microsoft." already covers the two more specific Microsoft prefixes; matching names resolve
    /// from the default context so types such as IAppModule stay identical between host and module.
    /// </summary>
    private static readonly string[] SharedPrefixes = [
        "MelnoLia.", "Microsoft.AspNetCore.", "Microsoft.Extensions.", "Radzen.", "System.", "Microsoft."
    ];

    private readonly string _dir;

    public RuntimeModuleLoadContext(string name, string dir) : base(name, isCollectible: true)
    {
        _dir = dir;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var name = assemblyName.Name ?? string.Empty;
        if (IsShared(name))
        {
            try { return Default.LoadFromAssemblyName(assemblyName); }
            catch (FileNotFoundException) { /* shared but not on host? probe our dir */ }
        }
        var local = Path.Combine(_dir, name + ".dll");
        // Returning null lets the runtime fall back to the default context.
        return File.Exists(local) ? LoadFromAssemblyPath(local) : null;
    }

    private static bool IsShared(string name)
    {
        foreach (var p in SharedPrefixes)
            if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
