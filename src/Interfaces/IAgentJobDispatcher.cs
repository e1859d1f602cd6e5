namespace MelnoLia.AMS.Interfaces;

/// <summary>
/// Dispatches jobs to connected agents.
/// </summary>
public interface IAgentJobDispatcher
{
    /// <summary>
    /// Queues <paramref name="job"/> for execution on the specified agent.
    /// </summary>
    Task DispatchToAgentAsync(Guid agentId, Models.ModuleJob job, CancellationToken ct = default);
}
