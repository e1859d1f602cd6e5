using MelnoLia.AMS.Interfaces;

namespace MelnoLia.AMS.Models;

/// <summary>
/// Represents an active message subscription.
/// </summary>
public class ModuleSubscription : IDisposable
{
    private Action? _disposeAction;
    private bool _disposed;
    
    /// <summary>
    /// Unique identifier for this subscription.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    
    /// <summary>
    /// Module that owns this subscription.
    /// </summary>
    public string ModuleName { get; }
    
    /// <summary>
    /// Optional message type filter.
    /// </summary>
    public string? MessageTypeFilter { get; }
    
    /// <summary>
    /// Optional source module filter.
    /// </summary>
    public string? SourceModuleFilter { get; }
    
    /// <summary>
    /// Constructor for subscription creation.
    /// </summary>
    public ModuleSubscription(string moduleName, Action disposeAction, 
        string? messageTypeFilter = null, string? sourceModuleFilter = null)
    {
        ModuleName = moduleName ?? throw new ArgumentNullException(nameof(moduleName));
        // The dispose action is required up front, so every subscription can always unregister its
        // handler.
        _disposeAction = disposeAction ?? throw new ArgumentNullException(nameof(disposeAction));
        MessageTypeFilter = messageTypeFilter;
        SourceModuleFilter = sourceModuleFilter;
    }
    
    /// <summary>
    /// Dispose the subscription and unregister the handler.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls are no-ops; the guard plus clearing the action ensures the
        // unregister callback runs at most once.
        if (!_disposed)
        {
            if (disposing)
            {
                _disposeAction?.Invoke();
                // Dropping the delegate releases whatever the callback captured, so a disposed
                // subscription does not keep its handler target alive.
                _disposeAction = null;
            }
            _disposed = true;
        }
    }
}
