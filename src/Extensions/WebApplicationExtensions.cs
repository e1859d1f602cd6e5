/*
 * Initializes modules in the foreground on the web application, using the same flow as the
 * background initializer: each module gets a timeout and is registered only if it succeeds. Server
 * modules also have their endpoints mapped onto the app after registration. Successes are counted
 * against the number of modules registered in the container, and error messages are collected and
 * reported. Failures inside the per-module loop or the directory load are recorded and do not stop
 * initialization, while any other failure is logged and rethrown to the caller.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Extensions;

public static class WebApplicationExtensions
{
    /// <summary>
    /// Invokes module initialization on all modules registered in the DI container.
    /// </summary>
    public static async Task UseModuleInitializationAsync(
        this WebApplication app,
        CancellationToken cancellationToken = default)
    {
        var loggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger("MelnoLia.AMS.ModuleInitialization");

        try
        {
            logger.LogInformation("Starting module initialization");

            using var scope = app.Services.CreateScope();
            var moduleRegistry = scope.ServiceProvider.GetRequiredService<ModuleRegistry>();
            var moduleLoader = scope.ServiceProvider.GetRequiredService<ModuleLoader>();
            var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
            
            var amsOptions = new AMSOptions();
            // The timeout and module directory come from binding the AMS configuration section
            // into a new options object.
            configuration.GetSection("AMS").Bind(amsOptions);

            // Load manually registered built-in modules
            var appModules = scope.ServiceProvider.GetServices<IAppModule>().ToList();
            // The total counts only modules registered in the container; modules loaded from the
            // directory are not included in either count.
            var totalCount = appModules.Count;
            var successCount = 0;
            var errors = new List<string>();

            foreach (var module in appModules)
            {
                // Cancellation is checked only between modules; the remaining ones are skipped,
                // but the directory load still runs.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    var metadata = new ModuleMetadata
                    {
                        Name = module.Name,
                        Version = module.Version,
                        Description = module.Description
                    };
                    
                    var services = new ServiceCollection();
                    services.AddSingleton(loggerFactory);
                    services.AddSingleton(configuration);

                    // Use timeout for initialization
                    using var initCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The timeout token is linked to the caller's token, so either the timeout or
                    // caller cancellation cancels it; the module gets it, and the wait ends with it.
                    initCts.CancelAfter(amsOptions.InitializationTimeout);
                    
                    // Each module gets a data path under AppContext.BaseDirectory; for example, a
                    // module named Reports maps to modules/data/Reports.
                    var context = new ModuleContext(
                        scope.ServiceProvider,
                        configuration,
                        loggerFactory,
                        metadata,
                        Path.Combine(AppContext.BaseDirectory, "modules", "data", module.Name),
                        services,
                        false,
                        initCts.Token);

                    // If the timeout or the caller's token fires, the wait throws into the outer
                    // per-module catch, so the module is neither registered nor given endpoints.
                    await module.InitializeAsync(context).WaitAsync(initCts.Token);
                    moduleRegistry.RegisterModule(module, metadata);
                    
                    // Map endpoints for server modules
                    if (module is IServerModule serverModule)
                    {
                        // Endpoint mapping failures are caught separately, so the module stays
                        // registered and is still counted as a success.
                        try
                        {
                            serverModule.MapEndpoints(app);
                            logger.LogInformation("Mapped server endpoints for module: {ModuleName}", module.Name);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to map endpoints for module: {ModuleName}", module.Name);
                        }
                    }
                    
                    successCount++;
                    logger.LogInformation("Initialized module: {ModuleName} v{Version}", module.Name, module.Version);
                }
                catch (Exception ex)
                {
                    var errorMsg = $"Failed to initialize module: {module.Name}";
                    errors.Add(errorMsg);
                    logger.LogError(ex, errorMsg);
                }
            }

            // Load and initialize external modules from directory if configured
            if (amsOptions.ModuleDirectory is not null && Directory.Exists(amsOptions.ModuleDirectory))
            {
                try
                {
                    await moduleLoader.LoadAllModulesAsync();
                    logger.LogInformation("Dynamically loaded modules from {ModuleDirectory}", amsOptions.ModuleDirectory);
                }
                catch (Exception ex)
                {
                    var errorMsg = $"Failed to load modules from directory {amsOptions.ModuleDirectory}";
                    errors.Add(errorMsg);
                    logger.LogError(ex, errorMsg);
                }
            }

            // For example, with three container modules where one times out, this logs 2/3
            // registered and 1 error; a failed directory load would raise the error count without
            // changing 2/3.
            logger.LogInformation("Module initialization completed. {SuccessfulCount}/{TotalCount} modules registered. {ErrorCount} errors", 
                successCount, totalCount, errors.Count);
                
            if (errors.Count > 0)
            {
                logger.LogWarning("Module initialization completed with warnings: {Errors}", string.Join("; ", errors));
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error during module initialization");
            // Only failures outside the per-module and directory handlers reach this point, such
            // as a required service missing from the container, and rethrowing lets the caller's
            // startup fail.
            throw; // Re-throw to surface initialization issues
        }
    }

}
