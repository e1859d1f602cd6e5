/*
 * Keeps module packages on the local disk by writing each package to a cache file, extracting it
 * into a folder per module id and version, and then removing the cache file. Lookups, listings and
 * deletes work purely from that folder layout, where a version folder holds lib/<framework>/
 * subfolders of DLLs. The cache folder sits beside the module folders under one root, so the
 * listing has to step over it. Nothing is kept in memory beyond the root path and the logger.
 */
namespace MelnoLia.AMS.Storage;

using Microsoft.Extensions.Logging;

public class FileSystemModuleStorage : IModuleStorage
{
    private readonly string _modulesPath;
    private readonly ILogger<FileSystemModuleStorage> _logger;
    
    /// <summary>
    /// Creating both folders up front lets StoreModuleAsync write its cache file without a
    /// missing-folder error, and CreateDirectory does nothing when a folder already exists.
    /// </summary>
    public FileSystemModuleStorage(string modulesPath, ILogger<FileSystemModuleStorage> logger)
    {
        _modulesPath = modulesPath;
        _logger = logger;
        
        Directory.CreateDirectory(_modulesPath);
        Directory.CreateDirectory(Path.Combine(_modulesPath, "cache"));
    }
    
    public async Task StoreModuleAsync(string moduleId, string version, Stream packageStream)
    {
        // For root /m, module Foo and version 1.0.0, this gives /m/Foo/1.0.0 and
        // /m/cache/Foo.1.0.0.nupkg.
        var extractPath = Path.Combine(_modulesPath, moduleId, version);
        var cachePath = Path.Combine(_modulesPath, "cache", $"{moduleId}.{version}.nupkg");
        
        // Cache the package
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
        using (var fileStream = File.Create(cachePath))
        {
            await packageStream.CopyToAsync(fileStream);
        }
        
        // Extract the package
        Directory.CreateDirectory(extractPath);
        // Because overwriteFiles is set, storing the same id and version again replaces the
        // extracted files instead of throwing. If extraction throws, the delete below is skipped
        // and the cache file stays.
        System.IO.Compression.ZipFile.ExtractToDirectory(cachePath, extractPath, overwriteFiles: true);
        
        // Clean up cache after successful extraction
        File.Delete(cachePath);
        
        _logger.LogInformation("Stored module {ModuleId} v{Version} to {Path}", 
            moduleId, version, extractPath);
    }
    
    /// <summary>
    /// Returns the first match in net10.0, then net9.0, then net8.0, so a net10.0 copy hides copies
    /// of the same name in the other folders. The caller owns the opened stream and must dispose
    /// it, and null means none of the three folders held the file.
    /// </summary>
    public Task<Stream?> GetModuleAssemblyAsync(string moduleId, string version, string assemblyName)
    {
        // Try the net10.0, net9.0 and net8.0 paths
        var assemblyPath = Path.Combine(_modulesPath, moduleId, version, "lib", "net10.0", assemblyName);
        if (!File.Exists(assemblyPath))
        {
            assemblyPath = Path.Combine(_modulesPath, moduleId, version, "lib", "net9.0", assemblyName);
        }
        if (!File.Exists(assemblyPath))
        {
            assemblyPath = Path.Combine(_modulesPath, moduleId, version, "lib", "net8.0", assemblyName);
        }
        
        if (File.Exists(assemblyPath))
        {
            return Task.FromResult<Stream?>(File.OpenRead(assemblyPath));
        }
        
        return Task.FromResult<Stream?>(null);
    }
    
    /// <summary>
    /// Only checks that the version folder exists, not that it holds any assemblies.
    /// </summary>
    public Task<bool> IsModuleInstalledAsync(string moduleId, string version)
    {
        var modulePath = Path.Combine(_modulesPath, moduleId, version);
        return Task.FromResult(Directory.Exists(modulePath));
    }
    
    public Task<IEnumerable<InstalledModuleInfo>> GetInstalledModulesAsync()
    {
        var modules = new List<InstalledModuleInfo>();
        
        if (!Directory.Exists(_modulesPath))
        {
            return Task.FromResult<IEnumerable<InstalledModuleInfo>>(modules);
        }
        
        // Expects module id folders that contain version folders, so any other top-level folder is
        // read as a module id.
        foreach (var moduleDir in Directory.GetDirectories(_modulesPath))
        {
            var moduleId = Path.GetFileName(moduleDir);
            
            // Skip the cache directory and the loader's module data directory
            if (moduleId == "cache" || moduleId == "data") continue;
            
            foreach (var versionDir in Directory.GetDirectories(moduleDir))
            {
                var version = Path.GetFileName(versionDir);
                
                // Get assemblies from the net10.0, net9.0 and net8.0 folders
                var assemblies = GetAssembliesInDirectory(versionDir);
                
                // InstalledDate is the version folder's creation time in local time rather than a
                // stored install record.
                modules.Add(new InstalledModuleInfo
                {
                    ModuleId = moduleId,
                    Version = version,
                    InstalledDate = Directory.GetCreationTime(versionDir),
                    Assemblies = assemblies.ToList()
                });
            }
        }
        
        return Task.FromResult<IEnumerable<InstalledModuleInfo>>(modules);
    }
    
    /// <summary>
    /// Returns false both when the version folder is absent and when deletion throws. The module id
    /// folder is left in place even when it becomes empty.
    /// </summary>
    public Task<bool> DeleteModuleAsync(string moduleId, string version)
    {
        try
        {
            var modulePath = Path.Combine(_modulesPath, moduleId, version);
            
            if (!Directory.Exists(modulePath))
            {
                return Task.FromResult(false);
            }
            
            Directory.Delete(modulePath, recursive: true);
            _logger.LogInformation("Deleted module {ModuleId} v{Version}", moduleId, version);
            
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete module {ModuleId} v{Version}", moduleId, version);
            return Task.FromResult(false);
        }
    }
    
    /// <summary>
    /// Yields file names only, not paths, using the same framework scan as the listing.
    /// </summary>
    public Task<IEnumerable<string>> GetModuleAssembliesAsync(string moduleId, string version)
    {
        var modulePath = Path.Combine(_modulesPath, moduleId, version);
        var assemblies = GetAssembliesInDirectory(modulePath);
        return Task.FromResult(assemblies);
    }
    
    /// <summary>
    /// Unlike GetModuleAssemblyAsync, this gathers DLL names from every framework folder that
    /// exists. Distinct keeps the first occurrence of each name, so Foo.dll in both net9.0 and
    /// net8.0 appears once.
    /// </summary>
    private IEnumerable<string> GetAssembliesInDirectory(string directory)
    {
        var assemblies = new List<string>();
        
        // Check the net10.0, net9.0 and net8.0 directories
        var frameworks = new[] { "net10.0", "net9.0", "net8.0" };
        
        foreach (var framework in frameworks)
        {
            var libPath = Path.Combine(directory, "lib", framework);
            if (Directory.Exists(libPath))
            {
                var dlls = Directory.GetFiles(libPath, "*.dll");
                assemblies.AddRange(dlls.Select(Path.GetFileName)!);
            }
        }
        
        return assemblies.Distinct();
    }
}
