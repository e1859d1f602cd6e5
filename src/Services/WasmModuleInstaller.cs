/*
 * Installs a module by looking up its metadata in the repository, downloading its package, storing
 * it through IModuleStorage, and loading each stored assembly from bytes. It then activates the
 * first concrete IAppModule type it can create and initialize, and registers it with the module
 * registry. A stored package whose assemblies fail to load, or that yields no module, is deleted
 * again. Uninstalling and listing delegate straight to storage. Outcomes come back as
 * WasmInstallResult values rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Storage;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.AMS.Services
{
    /// <summary>
    /// Handles downloading, storing, and loading modules in the WASM runtime
    /// </summary>
    public class WasmModuleInstaller
    {
        private readonly IModuleRepositoryClient _repositoryClient;
        private readonly IModuleStorage _storage;
        private readonly ModuleRegistry _moduleRegistry;
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<WasmModuleInstaller> _logger;

        public WasmModuleInstaller(
            IModuleRepositoryClient repositoryClient,
            IModuleStorage storage,
            ModuleRegistry moduleRegistry,
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            ILoggerFactory loggerFactory,
            ILogger<WasmModuleInstaller> logger)
        {
            _repositoryClient = repositoryClient;
            _storage = storage;
            _moduleRegistry = moduleRegistry;
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _loggerFactory = loggerFactory;
            _logger = logger;
        }

        /// <summary>
        /// Downloads and installs a module from the repository
        /// </summary>
        public async Task<WasmInstallResult> InstallModuleAsync(string moduleId, string? version = null)
        {
            try
            {
                _logger.LogInformation("Installing module {ModuleId} version {Version}", moduleId, version ?? "latest");

                // Get module metadata from repository
                var module = version != null
                    ? (await _repositoryClient.GetModuleVersionsAsync(moduleId)).FirstOrDefault(m => m.Version == version)
                    : await _repositoryClient.GetModuleAsync(moduleId);

                // With an explicit version, only an exact string match in the version list counts;
                // otherwise GetModuleAsync's result is used, and its Version drives every later
                // step.
                if (module == null)
                {
                    return WasmInstallResult.Failure($"Module '{moduleId}' not found in repository");
                }

                // Check if already installed
                if (await _storage.IsModuleInstalledAsync(moduleId, module.Version))
                {
                    _logger.LogWarning("Module {ModuleId} v{Version} is already installed", moduleId, module.Version);
                    // A version already in storage returns a success marked WasAlreadyInstalled,
                    // without loading or initializing it again in this call.
                    return WasmInstallResult.AlreadyInstalled(module);
                }

                // Download module package
                using var packageStream = await DownloadModulePackageAsync(moduleId, module.Version);
                
                // Store in IndexedDB
                await _storage.StoreModuleAsync(moduleId, module.Version, packageStream);
                _logger.LogInformation("Module stored in IndexedDB: {ModuleId} v{Version}", moduleId, module.Version);

                // Load assemblies and initialize; if that fails, the stored package is removed again,
                // so a retry installs it anew instead of reporting it installed
                List<Assembly> assemblies;
                IAppModule? moduleInstance;
                try
                {
                    // A single unreadable assembly throws and aborts the whole install.
                    assemblies = await LoadModuleAssembliesAsync(moduleId, module.Version);
                    // Only a type-scan exception escapes FindAndInitializeModuleAsync; activation
                    // and initialization errors are caught inside it and lead to a null result.
                    moduleInstance = await FindAndInitializeModuleAsync(assemblies, moduleId);
                }
                catch
                {
                    await _storage.DeleteModuleAsync(moduleId, module.Version);
                    throw;
                }

                if (moduleInstance != null)
                {
                    _logger.LogInformation("Successfully installed and initialized module {ModuleId} v{Version}",
                        moduleId, module.Version);
                    
                    // An assembly with no simple name is listed as an empty string.
                    return WasmInstallResult.Success(module, assemblies.Select(a => a.GetName().Name ?? "").ToList());
                }
                
                // No type could be created and initialized, so the stored package is removed, just
                // as after an exception.
                await _storage.DeleteModuleAsync(moduleId, module.Version);
                return WasmInstallResult.Failure("Module installed but no IAppModule implementation found");
            }
            catch (Exception ex)
            {
                // Catches lookup, download and storage failures as well as the rethrown load
                // error.
                _logger.LogError(ex, "Failed to install module {ModuleId}", moduleId);
                return WasmInstallResult.Failure($"Installation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks the version up again to get its DownloadUrl, so a version missing from the list,
        /// or one without a URL, throws before any request is sent.
        /// </summary>
        private async Task<Stream> DownloadModulePackageAsync(string moduleId, string version)
        {
            var modules = await _repositoryClient.GetModuleVersionsAsync(moduleId);
            var module = modules.FirstOrDefault(m => m.Version == version);
            
            if (module == null || string.IsNullOrEmpty(module.DownloadUrl))
            {
                throw new InvalidOperationException($"Module {moduleId} v{version} not found or has no download URL");
            }

            // Download the ZIP package
            using var httpClient = new HttpClient();
            // A value starting with "http" is used as given; any other value is treated as a path
            // and appended to a fixed repository host.
            var downloadUrl = module.DownloadUrl.StartsWith("http") 
                ? module.DownloadUrl 
                : $"https://modules.example{module.DownloadUrl}";
            
            _logger.LogDebug("Downloading from: {Url}", downloadUrl);
            
            var response = await httpClient.GetAsync(downloadUrl);
            // A non-success status throws HttpRequestException, which ends the install through the
            // caller's catch.
            response.EnsureSuccessStatusCode();
            
            // The whole package is buffered in memory so its length can be logged and the stream
            // outlives the response; rewinding to 0 lets storage read from the start, and the
            // caller disposes it.
            var stream = new MemoryStream();
            await response.Content.CopyToAsync(stream);
            stream.Position = 0;
            
            _logger.LogInformation("Downloaded {Size} bytes for {ModuleId} v{Version}", 
                stream.Length, moduleId, version);
            
            return stream;
        }

        private async Task<List<Assembly>> LoadModuleAssembliesAsync(string moduleId, string version)
        {
            var loadedAssemblies = new List<Assembly>();
            // Storage decides the order of assembly names, and that order decides which module
            // type FindAndInitializeModuleAsync tries first.
            var assemblyNames = await _storage.GetModuleAssembliesAsync(moduleId, version);

            foreach (var assemblyName in assemblyNames)
            {
                try
                {
                    using var assemblyStream = await _storage.GetModuleAssemblyAsync(moduleId, version, assemblyName);
                    // A null stream is skipped without error, so that assembly is simply left out.
                    if (assemblyStream != null)
                    {
                        using var memoryStream = new MemoryStream();
                        await assemblyStream.CopyToAsync(memoryStream);
                        
                        var assembly = Assembly.Load(memoryStream.ToArray());
                        loadedAssemblies.Add(assembly);
                        
                        _logger.LogInformation("Loaded assembly: {AssemblyName}", assembly.FullName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load assembly {AssemblyName}", assemblyName);
                    // A module with a missing assembly is not installed.
                    throw;
                }
            }

            return loadedAssemblies;
        }

        /// <summary>
        /// Returns the first type that can be created and initialized, scanning assemblies in list
        /// order. A type whose constructor or InitializeAsync throws is logged and the next
        /// candidate is tried. GetTypes sits outside the try, so an assembly whose types cannot
        /// load throws to the caller.
        /// </summary>
        private async Task<IAppModule?> FindAndInitializeModuleAsync(List<Assembly> assemblies, string moduleId)
        {
            foreach (var assembly in assemblies)
            {
                var moduleTypes = assembly.GetTypes()
                    .Where(t => typeof(IAppModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);

                foreach (var moduleType in moduleTypes)
                {
                    try
                    {
                        // ActivatorUtilities resolves constructor parameters from the
                        // application's service provider, so a module can take registered services
                        // without being registered itself.
                        var moduleInstance = ActivatorUtilities.CreateInstance(_serviceProvider, moduleType) as IAppModule;
                        
                        if (moduleInstance != null)
                        {
                            // Create module context
                            var metadata = new ModuleMetadata
                            {
                                Name = moduleInstance.Name,
                                Version = moduleInstance.Version,
                                Description = moduleInstance.Description
                            };

                            // Create services collection for module
                            var services = new ServiceCollection();
                            // This collection holds only the logger factory and configuration, and
                            // reaches the module through its context.
                            services.AddSingleton(_loggerFactory);
                            services.AddSingleton(_configuration);
                            
                            // The data path is relative and built from the module's reported Name,
                            // not from its repository id.
                            var context = new ModuleContext(
                                serviceProvider: _serviceProvider,
                                configuration: _configuration,
                                logger: _loggerFactory,
                                metadata: metadata,
                                dataPath: $"modules/data/{moduleInstance.Name}",
                                services: services,
                                forceGlobalUpdates: false,
                                cancellationToken: CancellationToken.None
                            );

                            // Initialize the module
                            await moduleInstance.InitializeAsync(context);
                            
                            // Register with module registry
                            _moduleRegistry.RegisterModule(moduleInstance, metadata);
                            
                            // Registration happens only after InitializeAsync completes, so a
                            // failed initialization leaves nothing in the registry.
                            return moduleInstance;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to instantiate module type {TypeName}", moduleType.FullName);
                    }
                }
            }

            // Null tells the installer to delete the stored package.
            return null;
        }

        /// <summary>
        /// Uninstalls a module from the WASM runtime
        /// </summary>
        public async Task<bool> UninstallModuleAsync(string moduleId, string version)
        {
            try
            {
                // Storage returns false when nothing matched, and exceptions are also reported as
                // false, so false covers both a missing module and a storage error.
                var result = await _storage.DeleteModuleAsync(moduleId, version);
                if (result)
                {
                    _logger.LogInformation("Uninstalled module {ModuleId} v{Version}", moduleId, version);
                }
                else
                {
                    _logger.LogWarning("Module {ModuleId} v{Version} is not installed", moduleId, version);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to uninstall module {ModuleId} v{Version}", moduleId, version);
                return false;
            }
        }

        /// <summary>
        /// Gets all installed modules
        /// </summary>
        public async Task<IEnumerable<InstalledModuleInfo>> GetInstalledModulesAsync()
        {
            return await _storage.GetInstalledModulesAsync();
        }
    }

    /// <summary>
    /// Result of a WASM module installation
    /// </summary>
    public class WasmInstallResult
    {
        public bool IsSuccess { get; init; }
        public string? ErrorMessage { get; init; }
        public ModulePackage? Module { get; init; }
        public List<string> Assemblies { get; init; } = new();
        public bool WasAlreadyInstalled { get; init; }

        public static WasmInstallResult Success(ModulePackage module, List<string> assemblies) =>
            new()
            {
                IsSuccess = true,
                Module = module,
                Assemblies = assemblies
            };

        /// <summary>
        /// IsSuccess is also true here; WasAlreadyInstalled tells this case apart, and Assemblies
        /// stays empty.
        /// </summary>
        public static WasmInstallResult AlreadyInstalled(ModulePackage module) =>
            new()
            {
                IsSuccess = true,
                Module = module,
                WasAlreadyInstalled = true
            };

        /// <summary>
        /// Failure results carry no Module and an empty Assemblies list.
        /// </summary>
        public static WasmInstallResult Failure(string error) =>
            new()
            {
                IsSuccess = false,
                ErrorMessage = error
            };
    }
}
