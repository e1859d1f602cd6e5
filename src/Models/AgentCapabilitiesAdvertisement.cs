/*
 * Immutable records that pair an agent and an optional tenant with its plugins.
 */
namespace MelnoLia.AMS.Models;
public sealed record AgentCapabilitiesAdvertisement(Guid AgentId, Guid? TenantId, IReadOnlyList<AdvertisedPlugin> Plugins);
public sealed record AdvertisedPlugin(string PluginName, string Version, string Hash);
