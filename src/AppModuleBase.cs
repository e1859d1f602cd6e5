using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS;

/// <summary>
/// Base for feature modules: subclasses supply metadata and endpoints, and customize the lifecycle
/// through OnInitializeAsync and OnDisposeAsync rather than the public entry points.
/// </summary>
public abstract class AppModuleBase : IAppModule
{
    // Metadata - Properties
    public abstract string Name { get; set; }
    public abstract Version Version { get; }
    public abstract string Icon { get; set; }

    /// <inheritdoc />
    public virtual bool Enabled { get; set; } = true;

    // Metadata - Autoloaded
    public virtual string? Description => null;
    /// <summary>
    /// Each read builds a new empty list, so items added to the returned list are not kept.
    /// </summary>
    public virtual List<string> Dependencies => [];
    public virtual List<ModuleWidget> Widgets => [];
    public virtual IModuleSearchProvider? SearchProvider => null;
    public virtual IModuleTest? Tests => null;
    public abstract List<ModuleEndPoint> EndPoints { get; }

    /// <summary>
    /// Logger for this module. Can be null.
    /// </summary>
    private readonly ILogger? _logger;

    /// <summary>
    /// Module context.
    /// Only available after initialization.
    /// </summary>
    protected ModuleContext Context { get; private set; } = null!;

    /// <summary>
    /// Constructor that accepts an optional logger.
    /// </summary>
    protected AppModuleBase(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Public method that stores the context and initializes the module.
    /// </summary>
    public async Task InitializeAsync(ModuleContext context)
    {
        // Checked before anything is stored, so a null context leaves the previous Context
        // untouched.
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Set before OnInitializeAsync runs, so subclasses can read Context during their own
        // initialization.
        Context = context;

        // Name and Version are read here, so subclass overrides must already return values before
        // initialization.
        _logger?.LogInformation("Initializing {ModuleName} v{Version}", Name, Version);

        // Call protected virtual method for subclass customization
        await OnInitializeAsync(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Public method that disposes the module.
    /// </summary>
    public async Task DisposeAsync()
    {
        // Nothing here clears Context; it keeps the value from initialization after disposal.
        _logger?.LogInformation("Disposing {ModuleName} v{Version}", Name, Version);

        // Call protected virtual method for subclass customization
        await OnDisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Override this method in derived classes for custom initialization logic.
    /// Called internally after context is set.
    /// </summary>
    protected virtual Task OnInitializeAsync(ModuleContext context)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Override this method in derived classes for custom cleanup logic.
    /// Called internally when the module is disposed.
    /// </summary>
    protected virtual Task OnDisposeAsync()
    {
        return Task.CompletedTask;
    }
}
