using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Interfaces;

/// <summary>
/// Reconciles the plugins an agent reports against the expected state.
/// </summary>
public interface IAgentPluginReconciler
{
    /// <summary>Reconciles the plugins advertised by the specified agent.</summary>
    /// <param name="agentId">The reporting agent.</param>
    /// <param name="tenantId">The agent's tenant, if any.</param>
    /// <param name="actual">The plugins the agent advertised.</param>
    /// <param name="ct">Cancellation token.</param>
    Task ReconcileAgentAsync(Guid agentId, Guid? tenantId, IReadOnlyList<AdvertisedPlugin> actual, CancellationToken ct = default);
}
