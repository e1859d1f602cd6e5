using Microsoft.AspNetCore.SignalR;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Hubs;

/// <summary>
/// Connection point of remote agents: an agent advertises its plug-ins, joins its own group (where
/// jobs are sent to it) and is reconciled against the pinned state.
/// </summary>
public class AgentHub : Hub<IAgentHubClient>
{
    private readonly IAgentPluginReconciler _reconciler;

    public AgentHub(IAgentPluginReconciler reconciler) => _reconciler = reconciler;

    public static string GroupName(Guid agentId) => $"agent:{agentId:N}";

    public async Task AgentCapabilitiesAdvertisement(AgentCapabilitiesAdvertisement advertisement)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupName(advertisement.AgentId));
        await _reconciler.ReconcileAgentAsync(advertisement.AgentId, advertisement.TenantId, advertisement.Plugins, Context.ConnectionAborted);
    }
}
