/*
 * Bundles what a module receives at initialization; the constructor sets every value once and the
 * properties are get-only.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelnoLia.AMS.Models;

/// <summary>
/// Everything a module receives when it is initialized.
/// </summary>
public class ModuleContext
{
    /// <summary>
    /// cancellationToken defaults to none when the caller omits it.
    /// </summary>
    public ModuleContext(
        IServiceProvider serviceProvider,
        IConfiguration configuration,
        ILoggerFactory logger,
        ModuleMetadata metadata,
        string dataPath,
        IServiceCollection services,
        bool forceGlobalUpdates,
        CancellationToken cancellationToken = default)
    {
        ServiceProvider = serviceProvider;
        Configuration = configuration;
        Logger = logger;
        Metadata = metadata;
        DataPath = dataPath;
        Services = services;
        ForceGlobalUpdates = forceGlobalUpdates;
        CancellationToken = cancellationToken;
    }

    public IServiceProvider ServiceProvider { get; }
    public IConfiguration Configuration { get; }
    /// <summary>
    /// Holds a logger factory rather than a logger, so a module creates its own categorized loggers
    /// from it.
    /// </summary>
    public ILoggerFactory Logger { get; }
    public ModuleMetadata Metadata { get; }
    /// <summary>Folder the module may keep its own data in.</summary>
    public string DataPath { get; }
    /// <summary>The module's own service registrations.</summary>
    public IServiceCollection Services { get; }
    public bool ForceGlobalUpdates { get; }
    public CancellationToken CancellationToken { get; }
}
