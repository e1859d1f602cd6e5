/*
 * Sends a module job to one agent by invoking ReceiveModuleJob on the hub group that
 * AgentHub.GroupName derives from the agent's id, reaching each connection in that group.
 */
using Microsoft.AspNetCore.SignalR;
using MelnoLia.AMS.Hubs;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Routes jobs to connected agents via SignalR.
/// </summary>
public sealed class SignalRAgentJobDispatcher : IAgentJobDispatcher
{
    private readonly IHubContext<AgentHub, IAgentHubClient> _hub;

    public SignalRAgentJobDispatcher(IHubContext<AgentHub, IAgentHubClient> hub) => _hub = hub;

    public Task DispatchToAgentAsync(Guid agentId, ModuleJob job, CancellationToken ct) =>
        _hub.Clients.Group(AgentHub.GroupName(agentId)).ReceiveModuleJob(job);
}
