/*
 * Runs module initialization as a hosted background task, so host startup can continue while
 * modules start. It resolves the registry and loader from one service scope. It then initializes
 * each IAppModule registered in the container under a per-module timeout, registers the ones that
 * succeed, loads modules from a configured directory and logs the registry count. A failure in one
 * module is logged and skipped, and any other failure is logged without stopping the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Services;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Extensions;

/// <summary>
/// Background service that handles module initialization without blocking startup
/// </summary>
internal class ModuleInitializerService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ModuleInitializerService> _logger;
    private readonly AMSOptions _options;
    /// <summary>
    /// The built-in module types come from the IOptions value, while _options is bound directly
    /// from the AMS configuration section, so the two are separate objects.
    /// </summary>
    private readonly HashSet<Type> _builtInTypes;

    public ModuleInitializerService(
        IServiceProvider serviceProvider,
        ILogger<ModuleInitializerService> logger,
        IConfiguration configuration,
        IOptions<AMSOptions> amsOptions)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _options = new AMSOptions();
        configuration.GetSection("AMS").Bind(_options);
        _builtInTypes = amsOptions.Value.BuiltInModuleTypes;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // ExecuteAsync runs synchronously up to its first await as part of host start, so yielding
        // here hands control back before any module work begins.
        await Task.Yield(); // Don't block startup

        try
        {
            // The scope lives until this method returns, so scoped services that modules reach
            // through the context's provider are disposed once initialization ends.
            using var scope = _serviceProvider.CreateScope();
            var moduleRegistry = scope.ServiceProvider.GetRequiredService<ModuleRegistry>();
            var moduleLoader = scope.ServiceProvider.GetRequiredService<ModuleLoader>();
            var loggerFactory = scope.ServiceProvider.GetRequiredService<ILoggerFactory>();
            var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();

            // Load explicitly registered built-in modules
            _logger.LogInformation("Module repository disabled - using manual module registration only");
            var appModules = scope.ServiceProvider.GetServices<IAppModule>().ToList();
            
            foreach (var module in appModules)
            {
                // Shutdown only stops the loop before the next module; the directory load and the
                // final count log still run.
                if (stoppingToken.IsCancellationRequested)
                    break;

                try
                {
                    // IsBuiltIn is true only when the module's exact runtime type is in the
                    // built-in set, so a subclass of a listed type is not treated as built-in.
                    var metadata = new ModuleMetadata
                    {
                        Name = module.Name,
                        Version = module.Version,
                        Description = module.Description,
                        IsBuiltIn = _builtInTypes.Contains(module.GetType())
                    };
                    
                    var services = new ServiceCollection();
                    services.AddSingleton(loggerFactory);
                    services.AddSingleton(configuration);

                    // Use timeout for initialization
                    using var initCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // The timeout token is linked to shutdown, so either the configured timeout or
                    // host shutdown cancels it; the module gets it, and the wait ends with it.
                    initCts.CancelAfter(_options.InitializationTimeout);
                    
                    var context = new ModuleContext(
                        scope.ServiceProvider,
                        configuration,
                        loggerFactory,
                        metadata,
                        Path.Combine(AppContext.BaseDirectory, "modules", "data", module.Name),
                        services,
                        false,
                        initCts.Token);

                    // A timeout or shutdown throws OperationCanceledException out of the wait and
                    // into the catch below, so that module is logged and never registered;
                    // registration happens only after initialization completes.
                    await module.InitializeAsync(context).WaitAsync(initCts.Token);
                    moduleRegistry.RegisterModule(module, metadata);
                    _logger.LogInformation("Initialized module: {ModuleName} v{Version}", module.Name, module.Version);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to initialize module: {ModuleName}", module.Name);
                }
            }

            // Load external modules from directory if configured
            if (_options.ModuleDirectory is not null && Directory.Exists(_options.ModuleDirectory))
            {
                await moduleLoader.LoadAllModulesAsync();
            }

            _logger.LogInformation("Module initialization completed. {Count} modules registered", 
                moduleRegistry.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during module initialization");
        }
    }
}
