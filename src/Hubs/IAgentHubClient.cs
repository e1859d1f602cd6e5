using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Hubs;

/// <summary>
/// Methods the server can invoke on a connected agent.
/// </summary>
public interface IAgentHubClient
{
    /// <summary>
    /// Delivered to a specific agent's connection when there is work
    /// for that agent to run.
    /// </summary>
    Task ReceiveModuleJob(ModuleJob job);
}
