using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Delivers messages between modules. A message with a TargetModule reaches only that module's
/// subscriptions; one without reaches every subscription whose filters it passes.
/// </summary>
public class ModuleEventBus
{
    private readonly ConcurrentDictionary<Guid, (ModuleSubscription Subscription, Func<IModuleMessage, Task> Handler)> _subscriptions = new();
    private readonly ILogger<ModuleEventBus> _logger;

    public ModuleEventBus(ILogger<ModuleEventBus> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Subscribes a module's handler, optionally only to one message type and/or one source module.
    /// Disposing the returned subscription stops delivery.
    /// </summary>
    public ModuleSubscription Subscribe(string moduleName, Func<IModuleMessage, Task> handler,
        string? messageTypeFilter = null, string? sourceModuleFilter = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        Guid id = Guid.Empty;
        var subscription = new ModuleSubscription(moduleName, () => _subscriptions.TryRemove(id, out _),
            messageTypeFilter, sourceModuleFilter);
        id = subscription.Id;
        _subscriptions[id] = (subscription, handler);
        return subscription;
    }

    /// <summary>
    /// Hands the message to every matching handler and returns how many received it. A handler that
    /// throws is logged and does not stop the others.
    /// </summary>
    public async Task<int> PublishAsync(IModuleMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var delivered = 0;
        foreach (var (subscription, handler) in _subscriptions.Values)
        {
            if (!Matches(subscription, message))
                continue;
            try
            {
                await handler(message);
                delivered++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Module {ModuleName} failed to handle message {MessageType}",
                    subscription.ModuleName, message.MessageType);
            }
        }
        return delivered;
    }

    private static bool Matches(ModuleSubscription subscription, IModuleMessage message) =>
        (string.IsNullOrEmpty(message.TargetModule) || Same(message.TargetModule, subscription.ModuleName))
        && (subscription.MessageTypeFilter == null || Same(subscription.MessageTypeFilter, message.MessageType))
        && (subscription.SourceModuleFilter == null || Same(subscription.SourceModuleFilter, message.SourceModule));

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
