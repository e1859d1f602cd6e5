using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Services;
using MelnoLia.AMS.Storage;
using MelnoLia.ModuleRepository.Services;
using MelnoLia.Core.Services;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace MelnoLia.AMS.Extensions;

/// <summary>
/// Extension methods for registering AMS services in the dependency injection container
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Application Module Service (AMS) to the service collection
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="configuration">The application configuration (optional, used for server configuration)</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddMelnoLiaAMS(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        return services.AddMelnoLiaAMS(configuration, _ => { });
    }

    /// <summary>
    /// Adds Application Module Service (AMS) to the service collection with configuration options
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="configuration">The application configuration (optional, used for server configuration)</param>
    /// <param name="configureOptions">Optional configuration action for AMS options</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddMelnoLiaAMS(
        this IServiceCollection services,
        IConfiguration? configuration,
        Action<AMSOptions> configureOptions)
    {
        var options = new AMSOptions();
        // The local options are read here only to choose which registrations to add; values set
        // later through services.Configure<AMSOptions> (such as by AddBuiltInModule) never reach
        // these checks.
        configureOptions(options);
        
        // Register options for dependency injection (needed for hot reload service, etc.)
        services.Configure<AMSOptions>(configureOptions);

        // Register AMS core services as singletons (no circuit dependency)
        // All components and scoped services should inject these singletons
        // instead of creating their own instances
        services.AddSingleton<ModuleRegistry>();
        services.AddSingleton<ModuleEventBus>();
        // Scoped unlike its neighbours, so each scope (a Blazor circuit on the server) gets its
        // own loader; singletons must not capture it.
        services.AddScoped<ModuleLoader>(); // Kept as scoped
        services.AddSingleton<ModuleAssemblyProvider>();
        services.AddSingleton<EndpointService>();
        
        // Register module providers
        // Storage service factory - registers IndexedDB or FileSystem storage based on platform
        services.AddScoped<IModuleStorage>(sp =>
        {
            // Check if we're in a browser context (WASM). An IJSRuntime resolves in every Blazor
            // Server scope too, so the platform decides: in the browser storage goes to IndexedDB,
            // otherwise to the file system; the same test in the DependencyResolver factory picks
            // the installer, so the two stay in step.
            if (OperatingSystem.IsBrowser())
            {
                // Browser/WASM context - use IndexedDB
                return new IndexedDBModuleStorage(sp.GetRequiredService<IJSRuntime>());
            }
            else
            {
                // Server context - use FileSystem
                var configuration = sp.GetRequiredService<IConfiguration>();
                // Falls back to "modules" when AMS:ModulesPath is missing or null; the hot reload
                // factory uses the same key and default so both point at one directory.
                var modulesPath = configuration.GetValue<string>("AMS:ModulesPath") ?? "modules";
                var fsLogger = sp.GetRequiredService<ILogger<FileSystemModuleStorage>>();
                return new FileSystemModuleStorage(modulesPath, fsLogger);
            }
        });
        
        // WASM module installer - for client-side (browser) installation
        services.AddScoped<WasmModuleInstaller>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<WasmModuleInstaller>>();
            var repositoryManager = sp.GetService<MelnoLia.ModuleRepository.Services.RepositoryManager>();
            // Resolving this service without a RepositoryManager throws rather than returning a
            // half-built installer, so the error surfaces at first injection, not at install time.
            if (repositoryManager == null)
            {
                logger.LogWarning("RepositoryManager not configured. WasmModuleInstaller will not be functional.");
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository " +
                    "by calling AddMelnoLiaModuleRepository().");
            }
            // Only the primary client is used; other configured repositories are not consulted by
            // this installer.
            var primaryClient = repositoryManager.GetPrimaryClient();
            if (primaryClient == null)
            {
                // The repository list is read only to explain the failure in the log: a non-zero
                // total with zero enabled points to disabled repositories rather than none.
                var repositoryConfigs = repositoryManager.GetRepositories().ToList();
                logger.LogWarning(
                    "No primary repository client available. " +
                    "Total repositories configured: {Count}, Enabled: {EnabledCount}",
                    repositoryConfigs.Count,
                    repositoryConfigs.Count(r => r.Enabled));
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository.");
            }
            var storage = sp.GetRequiredService<IModuleStorage>();
            var registry = sp.GetRequiredService<ModuleRegistry>();
            var configuration = sp.GetRequiredService<IConfiguration>();
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            return new WasmModuleInstaller(primaryClient, storage, registry, sp, configuration, loggerFactory, logger);
        });
        
        // Singleton, unlike the WASM installer, so it is shared by DeploymentConfigurationService
        // and every scope; the repository checks run once, on first resolution.
        services.AddSingleton<ModuleInstaller>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<ModuleInstaller>>();
            var repositoryManager = sp.GetService<MelnoLia.ModuleRepository.Services.RepositoryManager>();
            if (repositoryManager == null)
            {
                logger.LogWarning("RepositoryManager not configured. ModuleInstaller will not be functional.");
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository " +
                    "by calling AddMelnoLiaModuleRepository().");
            }
            var primaryClient = repositoryManager.GetPrimaryClient();
            if (primaryClient == null)
            {
                var repositoryConfigs = repositoryManager.GetRepositories().ToList();
                logger.LogWarning(
                    "No primary repository client available. " +
                    "Total repositories configured: {Count}, Enabled: {EnabledCount}",
                    repositoryConfigs.Count,
                    repositoryConfigs.Count(r => r.Enabled));
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository.");
            }
            // Server-side installer - installs to file system
            var configuration = sp.GetRequiredService<IConfiguration>();
            return new ModuleInstaller(primaryClient, configuration, logger, sp.GetRequiredService<IServiceScopeFactory>());
        });
        
        // Register dependency resolver
        services.AddScoped<DependencyResolver>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<DependencyResolver>>();
            var repositoryManager = sp.GetService<MelnoLia.ModuleRepository.Services.RepositoryManager>();
            if (repositoryManager == null)
            {
                logger.LogWarning("RepositoryManager not configured. DependencyResolver will not be functional.");
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository " +
                    "by calling AddMelnoLiaModuleRepository().");
            }
            var primaryClient = repositoryManager.GetPrimaryClient();
            if (primaryClient == null)
            {
                var repositoryConfigs = repositoryManager.GetRepositories().ToList();
                logger.LogWarning(
                    "No primary repository client available. " +
                    "Total repositories configured: {Count}, Enabled: {EnabledCount}",
                    repositoryConfigs.Count,
                    repositoryConfigs.Count(r => r.Enabled));
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository.");
            }
            // Exactly one installer is resolved and the other stays null, so DependencyResolver
            // receives one non-null installer per platform.
            ModuleInstaller? serverInstaller = null;
            WasmModuleInstaller? wasmInstaller = null;
            
            if (OperatingSystem.IsBrowser())
            {
                // WASM context - use WasmModuleInstaller
                wasmInstaller = sp.GetRequiredService<WasmModuleInstaller>();
            }
            else
            {
                // Server context - use ModuleInstaller
                serverInstaller = sp.GetRequiredService<ModuleInstaller>();
            }
            return new DependencyResolver(primaryClient, serverInstaller, wasmInstaller, logger);
        });
        
        // Register module updater
        services.AddScoped<ModuleUpdater>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<ModuleUpdater>>();
            var repositoryManager = sp.GetService<MelnoLia.ModuleRepository.Services.RepositoryManager>();
            if (repositoryManager == null)
            {
                logger.LogWarning("RepositoryManager not configured. ModuleUpdater will not be functional.");
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository " +
                    "by calling AddMelnoLiaModuleRepository().");
            }
            var primaryClient = repositoryManager.GetPrimaryClient();
            if (primaryClient == null)
            {
                var repositoryConfigs = repositoryManager.GetRepositories().ToList();
                logger.LogWarning(
                    "No primary repository client available. " +
                    "Total repositories configured: {Count}, Enabled: {EnabledCount}",
                    repositoryConfigs.Count,
                    repositoryConfigs.Count(r => r.Enabled));
                throw new InvalidOperationException(
                    "No repository configured. Please configure at least one module repository.");
            }
            // Always the server installer, whatever the platform, so resolving the updater also
            // requires the repository checks in the ModuleInstaller factory to pass.
            var installer = sp.GetRequiredService<ModuleInstaller>();
            return new ModuleUpdater(primaryClient, installer, logger);
        });

        // Register deployment configuration service
        services.AddSingleton<DeploymentConfigurationService>(sp =>
        {
            var configuration = sp.GetRequiredService<IConfiguration>();
            var installer = sp.GetRequiredService<ModuleInstaller>();
            // A scope factory is taken because this singleton cannot inject scoped services such
            // as the dependency resolver directly.
            var scopeFactory = sp.GetRequiredService<IServiceScopeFactory>();
            var registry = sp.GetRequiredService<ModuleRegistry>();
            var logger = sp.GetRequiredService<ILogger<DeploymentConfigurationService>>();
            return new DeploymentConfigurationService(configuration, installer, scopeFactory, registry, logger);
        });

        // Register module initializer if auto-registration is enabled
        if (options.AutoRegisterModules)
        {
            // Registered only when AutoRegisterModules is true; the IModuleHotReloadService below
            // is registered either way, and only its hosted service depends on EnableHotReload.
            services.AddHostedService<ModuleInitializerService>();
        }
        
        // Register hot reload service
        services.AddSingleton<IModuleHotReloadService>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<ModuleHotReloadService>>();
            var registry = sp.GetRequiredService<ModuleRegistry>();
            var configuration = sp.GetRequiredService<IConfiguration>();
            // Ignores AMSOptions.ModuleDirectory; only configuration and the "modules" default
            // decide the watched path.
            var modulesPath = configuration.GetValue<string>("AMS:ModulesPath") ?? "modules";
            return new ModuleHotReloadService(logger, registry, modulesPath);
        });
        
        // Register hot reload hosted service if enabled
        if (options.EnableHotReload)
        {
            services.AddHostedService<ModuleHotReloadHostedService>();
        }

        // Register agent plugin reconciliation if enabled
        if (options.EnableAgentReconciler)
        {
            // The reconciler services rely on IMemoryCache, which is added only on this path.
            services.AddMemoryCache();

            services.AddSingleton<MelnoLia.AMS.Interfaces.IAgentJobDispatcher, MelnoLia.AMS.Services.SignalRAgentJobDispatcher>();
            services.AddSingleton<MelnoLia.AMS.Services.AgentPluginReconcilerService>();
            // Forwarded to the concrete singleton so the interface and the class resolve to one
            // shared instance instead of two.
            services.AddSingleton<MelnoLia.AMS.Interfaces.IAgentPluginReconciler>(sp =>
                sp.GetRequiredService<MelnoLia.AMS.Services.AgentPluginReconcilerService>());
        }

        // Scan and register modules automatically if enabled
        if (options.ScanAssemblies)
        {
            // Runs at registration time, so the assembly list must be set in configureOptions, not
            // later.
            ScanAndRegisterModules(services, options);
        }

        // Register module provider aggregator
        services.AddScoped<IModuleProvider, ModuleProvider>();

        // Dashboard layouts are kept per browser, like the desktop layout
        services.TryAddScoped<IDashboardLayoutStore, MelnoLia.AMS.Components.Dashboard.LocalStorageDashboardLayoutStore>();
        
        // Register module state synchronization service
        // This service ensures modules are properly loaded when a circuit is activated
        services.AddScoped<ModuleStateSynchronizationService>();
        
        // Register AMS navigation endpoint provider
        services.AddScoped<INavigationEndpointProvider, AMSNavigationEndpointProvider>();

        return services;
    }

    /// <summary>
    /// Registers a module type with dependency injection
    /// </summary>
    /// <typeparam name="TModule">The module type to register</typeparam>
    /// <param name="services">The service collection</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddModule<TModule>(this IServiceCollection services)
        where TModule : class, IAppModule
    {
        services.AddTransient<TModule>();
        // Forwarding through TModule keeps a single registration of how the module is built; each
        // resolution of IAppModule still yields a new transient instance.
        services.AddTransient<IAppModule, TModule>(sp => sp.GetRequiredService<TModule>());
        
        // Automatically include the assembly containing this module type
        // so the loader can find services, DbContext, etc.
        services.Configure<Configuration.ModuleAssemblyOptions>(o =>
        {
            // Configure actions accumulate, so every AddModule call appends its assembly; adding
            // two modules from one assembly adds that assembly twice.
            o.Assemblies.Add(typeof(TModule).Assembly);
        });
        
        return services;
    }

    /// <summary>
    /// Registers a module factory with dependency injection
    /// </summary>
    /// <typeparam name="TModule">The module type to register</typeparam>
    /// <param name="services">The service collection</param>
    /// <param name="factory">Factory function to create the module</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddModule<TModule>(
        this IServiceCollection services,
        Func<IServiceProvider, TModule> factory)
        where TModule : class, IAppModule
    {
        services.AddTransient(factory);
        // Calls the factory directly, so resolving TModule and IAppModule produce separate
        // instances from two factory calls.
        services.AddTransient<IAppModule>(sp => factory(sp));
        
        // Automatically include the assembly containing this module type
        // so the loader can find services, DbContext, etc.
        services.Configure<Configuration.ModuleAssemblyOptions>(o =>
        {
            o.Assemblies.Add(typeof(TModule).Assembly);
        });
        
        return services;
    }

    /// <summary>
    /// Registers a module type as a built-in module that cannot be uninstalled
    /// </summary>
    /// <typeparam name="TModule">The module type to register as built-in</typeparam>
    /// <param name="services">The service collection</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddBuiltInModule<TModule>(this IServiceCollection services)
        where TModule : class, IAppModule
    {
        // Register the module
        services.AddTransient<TModule>();
        services.AddTransient<IAppModule, TModule>(sp => sp.GetRequiredService<TModule>());
        
        // Automatically include the assembly containing this module type
        services.Configure<Configuration.ModuleAssemblyOptions>(o =>
        {
            o.Assemblies.Add(typeof(TModule).Assembly);
        });
        
        // Mark as built-in (will be checked during scanning)
        services.Configure<AMSOptions>(o =>
        {
            // This goes to the DI options instance, not the local one read during registration, so
            // it is seen by consumers of IOptions<AMSOptions> only.
            o.BuiltInModuleTypes.Add(typeof(TModule));
        });
        
        return services;
    }

    /// <summary>
    /// Scans assemblies and registers discovered IAppModule implementations
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="options">AMS options containing assembly scanning configuration</param>
    private static void ScanAndRegisterModules(IServiceCollection services, AMSOptions options)
    {
        // Determine which assemblies to scan
        var assembliesToScan = options.AssembliesToScan ?? new[] { System.Reflection.Assembly.GetExecutingAssembly() };

        // Scan each assembly for IAppModule implementations
        foreach (var assembly in assembliesToScan)
        {
            // GetTypes throws ReflectionTypeLoadException if any type in the assembly cannot load,
            // which aborts the whole registration.
            var moduleTypes = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract)
                .Where(t => typeof(IAppModule).IsAssignableFrom(t))
                .Where(t => !options.ExcludedModuleTypes.Contains(t))
                .ToList();

            // Types also added through AddModule are registered again here, so IAppModule can
            // resolve to the same type more than once.
            foreach (var moduleType in moduleTypes)
            {
                // Register as transient (each request gets a new instance)
                // This allows modules to be instantiated multiple times if needed
                services.AddTransient(moduleType);
                services.AddTransient(typeof(IAppModule), moduleType);
            }

            // Store the assemblies in options so ModuleLoader can find them
            if (moduleTypes.Count > 0)
            {
                // Assemblies with no module types are not added, so the loader never sees them.
                services.Configure<Configuration.ModuleAssemblyOptions>(o =>
                {
                    o.Assemblies.Add(assembly);
                });
            }
        }
    }
}


/// <summary>
/// Options for configuring AMS
/// </summary>
public class AMSOptions
{
    /// <summary>
    /// Whether to register the module initializer hosted service
    /// </summary>
    public bool AutoRegisterModules { get; set; } = true;
    
    /// <summary>
    /// Whether to automatically scan assemblies for IAppModule implementations
    /// </summary>
    public bool ScanAssemblies { get; set; } = true;
    
    /// <summary>
    /// Assemblies to scan for modules (if null, scans the executing assembly)
    /// </summary>
    public System.Reflection.Assembly[]? AssembliesToScan { get; set; }
    
    /// <summary>
    /// Types to exclude from automatic registration
    /// </summary>
    public HashSet<Type> ExcludedModuleTypes { get; set; } = new();
    
    /// <summary>
    /// Module types that are built-in (cannot be uninstalled)
    /// </summary>
    public HashSet<Type> BuiltInModuleTypes { get; set; } = new();
    
    /// <summary>
    /// Whether to enable hot reload for module assemblies
    /// </summary>
    public bool EnableHotReload { get; set; } = true;
    
    /// <summary>
    /// Whether to enable module isolation
    /// </summary>
    public bool EnableModuleIsolation { get; set; } = true;
    
    /// <summary>
    /// Timeout for module initialization
    /// </summary>
    public TimeSpan InitializationTimeout { get; set; } = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Off by default; when true, the reconciler, its job dispatcher and a memory cache are
    /// registered.
    /// </summary>
    public bool EnableAgentReconciler { get; set; } = false;
    
    /// <summary>
    /// Path to the modules directory for scanning. If null, uses AMS:ModulesPath from configuration or "modules" as default.
    /// </summary>
    public string? ModuleDirectory { get; set; }
}
