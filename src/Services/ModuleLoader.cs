using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using AMSModuleContext = MelnoLia.AMS.Models.ModuleContext;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Responsible for discovering, loading, and unloading modules
/// </summary>
public class ModuleLoader : IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ModuleLoader> _logger;
    private readonly ModuleRegistry _moduleRegistry;
    private readonly string _moduleDirectory;
    /// <summary>
    /// One load context per assembly or folder name. A later load under the same name replaces the
    /// earlier entry. Unload, reload and scan all look contexts up by this key.
    /// </summary>
    private readonly Dictionary<string, AssemblyLoadContext> _loadContexts = new();
    private bool _disposed;

    public ModuleLoader(
        IServiceProvider serviceProvider,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        ModuleRegistry moduleRegistry)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _moduleRegistry = moduleRegistry ?? throw new ArgumentNullException(nameof(moduleRegistry));
        _logger = loggerFactory.CreateLogger<ModuleLoader>();

        // Get module directory from configuration; assemblies load only from absolute paths
        _moduleDirectory = Path.GetFullPath(configuration["Modules:Directory"] ?? Path.Combine(AppContext.BaseDirectory, "modules"));

        // Ensure module directory exists
        if (!Directory.Exists(_moduleDirectory))
        {
            Directory.CreateDirectory(_moduleDirectory);
            _logger.LogInformation("Created module directory: {Directory}", _moduleDirectory);
        }
    }

    /// <summary>
    /// Loads all modules from the module directory
    /// </summary>
    public async Task LoadAllModulesAsync()
    {
        _logger.LogInformation("Loading modules from directory: {Directory}", _moduleDirectory);
        _logger.LogInformation("Module directory exists: {Exists}", Directory.Exists(_moduleDirectory));
        _logger.LogInformation("AppContext.BaseDirectory: {BaseDir}", AppContext.BaseDirectory);
        _logger.LogInformation("Current directory: {CurrentDir}", Directory.GetCurrentDirectory());

        if (!Directory.Exists(_moduleDirectory))
        {
            _logger.LogWarning("Module directory does not exist: {Directory}", _moduleDirectory);
            return;
        }

        // Track which modules we've loaded to avoid duplicates
        HashSet<string> loadedModules = new(StringComparer.OrdinalIgnoreCase);

        // First scan for module directories (each module has its own directory with dependencies)
        string[] moduleDirs = Directory.GetDirectories(_moduleDirectory);
        _logger.LogInformation("Found {Count} subdirectories in module directory: {Dirs}", 
            moduleDirs.Length, string.Join(", ", moduleDirs.Select(Path.GetFileName)));
        foreach (string moduleDir in moduleDirs)
        {
            string moduleName = Path.GetFileName(moduleDir);
            string dllDir = FindModuleFolder(moduleDir, moduleName) ?? moduleDir;
            string mainDll = Path.Combine(dllDir, $"{moduleName}.dll");
            _logger.LogDebug("Checking subdirectory {DirName}, looking for DLL: {MainDll}, exists: {Exists}", 
                moduleName, mainDll, File.Exists(mainDll));

            if (File.Exists(mainDll))
            {
                try
                {
                    if (await LoadModuleFromDirectoryAsync(dllDir, moduleName))
                    {
                        // Only successful folder loads are recorded, so if a folder fails, a
                        // top-level DLL of the same name is still tried.
                        loadedModules.Add(moduleName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load module from directory: {Directory}", moduleDir);
                }
            }
        }

        // Then scan for standalone module assemblies (not in their own directory)
        string[] moduleAssemblies = Directory.GetFiles(_moduleDirectory, "*.dll", SearchOption.TopDirectoryOnly);
        foreach (string assemblyPath in moduleAssemblies)
        {
            string assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
            
            // Skip if we've already loaded this module from its directory
            if (loadedModules.Contains(assemblyName))
            {
                continue;
            }

            try
            {
                await LoadModuleFromAssemblyAsync(assemblyPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load module from assembly: {AssemblyPath}", assemblyPath);
            }
        }

        _logger.LogInformation("Loaded {Count} modules", _moduleRegistry.Count);
    }

    /// <summary>
    /// Folder of a module package's DLLs once the installer has extracted it to installPath.
    /// </summary>
    public static string InstalledLibDirectory(string installPath) => Path.GetFullPath(Path.Combine(installPath, "lib", "net10.0"));

    /// <summary>
    /// A module installed from the repository sits in {name}/{version}/lib/net10.0; the newest
    /// installed version holding {name}.dll is loaded.
    /// </summary>
    private static string? FindInstalledVersionDirectory(string moduleDir, string moduleName) =>
        Directory.GetDirectories(moduleDir)
            .Select(versionDir => (Version: Version.TryParse(Path.GetFileName(versionDir), out var v) ? v : new Version(0, 0),
                LibDir: InstalledLibDirectory(versionDir)))
            .Where(candidate => File.Exists(Path.Combine(candidate.LibDir, $"{moduleName}.dll")))
            .OrderByDescending(candidate => candidate.Version)
            .Select(candidate => candidate.LibDir)
            .FirstOrDefault();

    /// <summary>
    /// The module folder itself when it holds {name}.dll, else its newest installed version folder.
    /// </summary>
    private static string? FindModuleFolder(string moduleDir, string moduleName) =>
        File.Exists(Path.Combine(moduleDir, $"{moduleName}.dll")) ? moduleDir : FindInstalledVersionDirectory(moduleDir, moduleName);

    /// <summary>Unloads the load context stored under the name, if any, and forgets it.</summary>
    private void ReleaseLoadContext(string name)
    {
        if (_loadContexts.Remove(name, out AssemblyLoadContext? loadContext))
            loadContext.Unload();
    }

    /// <summary>
    /// Loads a module from a directory (for trusted modules that should load their dependencies)
    /// </summary>
    public async Task<bool> LoadModuleFromDirectoryAsync(string moduleDirectory, string moduleName)
    {
        string assemblyPath = Path.Combine(moduleDirectory, $"{moduleName}.dll");
        
        if (!File.Exists(assemblyPath))
        {
            _logger.LogError("Module DLL not found: {Path}", assemblyPath);
            return false;
        }

        try
        {
            _logger.LogInformation("Loading module {ModuleName} from directory: {Directory}", moduleName, moduleDirectory);
            
            // Create isolated assembly load context that can resolve dependencies from module directory
            ModuleLoadContext loadContext = new(moduleName, moduleDirectory);
            // The context is stored before loading, so the no-module branch below can remove it
            // under the same key.
            _loadContexts[moduleName] = loadContext;
            
            // Load the main assembly - dependencies will be resolved automatically from the same directory
            Assembly assembly = LoadFromFile(loadContext, assemblyPath);

            // Find module classes
            Type[] allTypes = assembly.GetTypes();
            _logger.LogDebug("Assembly {Assembly} contains {Count} types", moduleName, allTypes.Length);
            
            List<Type> moduleTypes = allTypes
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IAppModule).IsAssignableFrom(t))
                .ToList();
            
            _logger.LogInformation("Assembly {Assembly}: Found {Count} IAppModule implementations: {Types}", 
                moduleName, moduleTypes.Count, 
                moduleTypes.Any() ? string.Join(", ", moduleTypes.Select(t => t.Name)) : "(none)");

            if (!moduleTypes.Any())
            {
                // Log a sample of the types found for debugging
                List<Type> sampleTypes = allTypes.Where(t => t.IsClass && t.IsPublic).Take(10).ToList();
                _logger.LogWarning("No module types found in assembly: {Assembly}. Sample public classes: {Classes}", 
                    moduleName, string.Join(", ", sampleTypes.Select(t => t.Name)));
                // Unload only starts unloading; the assembly is collected once nothing references
                // its types.
                loadContext.Unload();
                _loadContexts.Remove(moduleName);
                return false;
            }

            // Initialize each module type; an assembly none of whose types loads is unloaded
            bool anyLoaded = false;
            foreach (Type moduleType in moduleTypes)
            {
                anyLoaded |= await LoadModuleTypeAsync(moduleType, moduleName);
            }

            if (!anyLoaded)
                ReleaseLoadContext(moduleName);
            return anyLoaded;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading module from directory: {Directory}", moduleDirectory);
            ReleaseLoadContext(moduleName);
            return false;
        }
    }

    /// <summary>
    /// Loads a module from an assembly
    /// </summary>
    public async Task<bool> LoadModuleFromAssemblyAsync(string assemblyPath)
    {
        if (!File.Exists(assemblyPath))
        {
            _logger.LogError("Assembly file not found: {Path}", assemblyPath);
            return false;
        }

        try
        {
            // Create isolated assembly load context
            string assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
            // GetDirectoryName returns null only for a root path; the module directory is then
            // used for dependency resolution.
            string assemblyDirectory = Path.GetDirectoryName(assemblyPath) ?? _moduleDirectory;
            ModuleLoadContext loadContext = new(assemblyName, assemblyDirectory);
            // The file name without extension is the key, so "X.dll" in any folder maps to the
            // same entry as a folder named "X".
            _loadContexts[assemblyName] = loadContext;

            // Load the assembly
            Assembly assembly = LoadFromFile(loadContext, assemblyPath);

            // Find module classes
            List<Type> moduleTypes = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IAppModule).IsAssignableFrom(t))
                .ToList();

            if (!moduleTypes.Any())
            {
                _logger.LogWarning("No module types found in assembly: {Assembly}", assemblyName);
                loadContext.Unload();
                _loadContexts.Remove(assemblyName);
                return false;
            }

            // Initialize each module type; an assembly none of whose types loads is unloaded
            bool anyLoaded = false;
            foreach (Type moduleType in moduleTypes)
            {
                anyLoaded |= await LoadModuleTypeAsync(moduleType, assemblyName);
            }

            if (!anyLoaded)
                ReleaseLoadContext(assemblyName);
            return anyLoaded;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading assembly: {Path}", assemblyPath);
            ReleaseLoadContext(Path.GetFileNameWithoutExtension(assemblyPath));
            return false;
        }
    }

    private async Task<bool> LoadModuleTypeAsync(Type moduleType, string assemblyName)
    {
        try
        {
            _logger.LogInformation("Loading module type: {Type} from assembly: {Assembly}",
                moduleType.FullName, assemblyName);

            // Create module instance
            IAppModule? module = CreateModuleInstance(moduleType);
            if (module == null)
            {
                _logger.LogError("Failed to create instance of module type: {Type}", moduleType.FullName);
                return false;
            }

            // Create module metadata
            ModuleMetadata metadata = new()
            {
                Name = module.Name,
                Version = module.Version,
                Description = module.Description,
                AssemblyName = assemblyName,
                TypeName = moduleType.FullName
            };

            // Create module context
            AMSModuleContext context = CreateModuleContext(metadata);

            // Initialize module
            await module.InitializeAsync(context);

            // Register module
            if (_moduleRegistry.RegisterModule(module, metadata))
            {
                _logger.LogInformation("Successfully loaded and registered module: {ModuleName} v{Version}",
                    module.Name, module.Version);
                return true;
            }
            else
            {
                _logger.LogWarning("Failed to register module: {ModuleName}", module.Name);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading module type: {Type}", moduleType.FullName);
            return false;
        }
    }

    private IAppModule? CreateModuleInstance(Type moduleType)
    {
        try
        {
            // Get all constructors
            ConstructorInfo[] constructors = moduleType.GetConstructors();
            // GetConstructors returns public constructors only. With none, Activator needs a
            // public parameterless constructor, so this throws and the catch below returns null.
            if (constructors.Length == 0)
            {
                return Activator.CreateInstance(moduleType) as IAppModule;
            }

            // Use the constructor with the fewest parameters
            ConstructorInfo? constructor = constructors
                .OrderBy(c => c.GetParameters().Length)
                .First();

            ParameterInfo[] parameters = constructor.GetParameters();
            if (parameters.Length == 0)
            {
                return Activator.CreateInstance(moduleType) as IAppModule;
            }

            // Resolve parameters from service provider
            object?[] parameterValues = new object?[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type paramType = parameters[i].ParameterType;
                // Each parameter comes from the host provider first, then from its declared
                // default (which may be null). Otherwise the throw is caught below and the whole
                // instance becomes null.
                parameterValues[i] = _serviceProvider.GetService(paramType) ?? (parameters[i].HasDefaultValue ? parameters[i].DefaultValue : throw new InvalidOperationException($"Cannot resolve service for parameter {parameters[i].Name}"));
            }

            return Activator.CreateInstance(moduleType, parameterValues) as IAppModule;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating module instance of type: {Type}", moduleType.FullName);
            return null;
        }
    }

    private AMSModuleContext CreateModuleContext(ModuleMetadata metadata)
    {
        // Create module data directory
        string moduleDataDir = Path.Combine(_moduleDirectory, "data", metadata.Name);
        if (!Directory.Exists(moduleDataDir))
        {
            Directory.CreateDirectory(moduleDataDir);
        }

        // Get environment from configuration
        bool isDevelopment = _configuration["Environment"] == "Development";

        // Create service collection for module context
        // Note: Modules receive their own isolated service collection. They can access framework services
        // through dependency injection in their constructors, but the service collection here is primarily
        // for module-specific service registrations.
        ServiceCollection services = new();
        // This collection starts empty apart from these two entries and is separate from the host
        // provider passed alongside it.
        services.AddSingleton(_loggerFactory);
        services.AddSingleton(_configuration);
        
        // Modules can register their own services here if needed
        // Framework services are accessible through constructor injection

        // Create module context
        return new AMSModuleContext(
            _serviceProvider,
            _configuration,
            _loggerFactory,
            metadata,
            moduleDataDir,
            services,
            isDevelopment
        );
    }

    /// <summary>
    /// Loads from a copy of the file's bytes: the runtime caches images by path, so a module DLL
    /// replaced on disk would otherwise load again as its old build.
    /// </summary>
    private static Assembly LoadFromFile(AssemblyLoadContext loadContext, string assemblyPath)
    {
        using var stream = new MemoryStream(File.ReadAllBytes(assemblyPath));
        return loadContext.LoadFromStream(stream);
    }

    /// <summary>
    /// Unloads a module
    /// </summary>
    public async Task<bool> UnloadModuleAsync(string moduleName)
    {
        try
        {
            // The registry lookup comes first so an unknown name fails before anything is removed.
            if (_moduleRegistry.GetModule(moduleName) == null)
            {
                _logger.LogWarning("Module not found: {ModuleName}", moduleName);
                return false;
            }

            // Get assembly name for load context
            ModuleMetadata? metadata = _moduleRegistry.ModuleMetadata.GetValueOrDefault(moduleName);

            // Unregister module
            if (!await _moduleRegistry.UnregisterModuleAsync(moduleName))
            {
                _logger.LogWarning("Failed to unregister module: {ModuleName}", moduleName);
                return false;
            }

            // Unload assembly load context if possible, once no other module of that assembly is registered
            if (metadata?.AssemblyName != null && !_moduleRegistry.ModuleMetadata.Values.Any(m => m.AssemblyName == metadata.AssemblyName)
                && _loadContexts.TryGetValue(metadata.AssemblyName, out AssemblyLoadContext? loadContext))
            {
                loadContext.Unload();
                // Removing the key lets a later scan or load treat the assembly as new.
                _loadContexts.Remove(metadata.AssemblyName);
                _logger.LogInformation("Unloaded assembly context for module: {ModuleName}", moduleName);
            }

            _logger.LogInformation("Successfully unloaded module: {ModuleName}", moduleName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unloading module: {ModuleName}", moduleName);
            return false;
        }
    }

    /// <summary>
    /// Reloads a module
    /// </summary>
    public async Task<bool> ReloadModuleAsync(string moduleName)
    {
        ModuleMetadata? metadata = _moduleRegistry.ModuleMetadata.GetValueOrDefault(moduleName);
        // Without a recorded assembly name there is no file to load again, so nothing is unloaded.
        if (metadata?.AssemblyName == null)
        {
            _logger.LogWarning("Cannot reload module without assembly information: {ModuleName}", moduleName);
            return false;
        }

        // Get assembly path: a module in its own folder, or installed there by version, reloads from
        // that folder as at start-up; otherwise from the top level
        string moduleDir = Path.Combine(_moduleDirectory, metadata.AssemblyName);
        string? folder = Directory.Exists(moduleDir) ? FindModuleFolder(moduleDir, metadata.AssemblyName) : null;
        string assemblyPath = Path.Combine(folder ?? _moduleDirectory, $"{metadata.AssemblyName}.dll");
        // The file is checked before unloading so a missing file leaves the running module in
        // place.
        if (!File.Exists(assemblyPath))
        {
            _logger.LogError("Assembly file not found for reload: {Path}", assemblyPath);
            return false;
        }

        // Unload module
        if (!await UnloadModuleAsync(moduleName))
        {
            _logger.LogError("Failed to unload module for reload: {ModuleName}", moduleName);
            return false;
        }

        // Wait briefly for resources to be released
        await Task.Delay(100);

        // Load module again
        return await LoadModuleFromAssemblyAsync(assemblyPath);
    }

    /// <summary>
    /// Scans for new modules in the module directory
    /// </summary>
    public async Task<int> ScanForNewModulesAsync()
    {
        int newModulesCount = 0;

        // Get all DLL files
        string[] moduleAssemblies = Directory.GetFiles(_moduleDirectory, "*.dll", SearchOption.AllDirectories);

        foreach (string assemblyPath in moduleAssemblies)
        {
            // Extract assembly name without extension
            string assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);

            // Skip if already loaded
            if (_loadContexts.ContainsKey(assemblyName))
            {
                continue;
            }

            // Load module from assembly
            if (await LoadModuleFromAssemblyAsync(assemblyPath))
            {
                newModulesCount++;
            }
        }

        if (newModulesCount > 0)
        {
            _logger.LogInformation("Loaded {Count} new modules", newModulesCount);
        }

        return newModulesCount;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The guard makes repeated Dispose calls harmless.
        if (!_disposed)
        {
            if (disposing)
            {
                // Unload all assembly contexts
                foreach (AssemblyLoadContext loadContext in _loadContexts.Values)
                {
                    // Each unload is isolated so one failing context does not stop the rest from
                    // unloading.
                    try
                    {
                        loadContext.Unload();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error unloading assembly context");
                    }
                }

                // Clearing the map drops the loader's references so the unloaded contexts can be
                // collected.
                _loadContexts.Clear();
            }

            _disposed = true;
        }
    }
}
