using MelnoLia.Core.Services;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Implementation of INavigationEndpointProvider that provides dynamic endpoints from module registry.
/// This provider aggregates endpoints from all loaded modules at runtime.
/// </summary>
internal class AMSNavigationEndpointProvider : INavigationEndpointProvider
{
    /// <summary>
    /// Endpoints are read from the registry on every GetEndpoints call, so modules loaded after
    /// construction still appear.
    /// </summary>
    private readonly ModuleRegistry _moduleRegistry;

    public AMSNavigationEndpointProvider(ModuleRegistry moduleRegistry)
    {
        _moduleRegistry = moduleRegistry;
    }

    /// <summary>
    /// Gets all navigation endpoints from registered modules.
    /// </summary>
    public IEnumerable<NavigationEndpoint> GetEndpoints()
    {
        // The Select projection is deferred, so this catch covers only the GetAllEndPoints call;
        // mapping runs later, when the caller enumerates the result, outside this try.
        try
        {
            // Get endpoints from all modules
            return _moduleRegistry.GetAllEndPoints().Select(ep => new NavigationEndpoint
            {
                Text = ep.Text,
                Path = ep.Path,
                Icon = ep.Icon,
                Type = MapEndpointType(ep.Type),
                VisibleInMenu = ep.VisibleInMenu,
                Order = ep.Order
            });
        }
        catch
        {
            // If there's an error getting endpoints from modules, return empty list
            return Enumerable.Empty<NavigationEndpoint>();
        }
    }

    /// <summary>
    /// Maps AMS EndPointType to Core NavigationEndpointType.
    /// </summary>
    private static NavigationEndpointType MapEndpointType(EndPointType amsType)
    {
        // Any EndPointType value other than Public or Management, including values added later,
        // becomes Other rather than throwing.
        return amsType switch
        {
            EndPointType.Public => NavigationEndpointType.Public,
            EndPointType.Management => NavigationEndpointType.Management,
            _ => NavigationEndpointType.Other
        };
    }
}
