using MelnoLia.Core.Services;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Domain-aware navigation endpoint provider.
/// Returns navigation endpoints from enabled modules in the current domain.
/// </summary>
public class DomainAwareNavigationEndpointProvider : INavigationEndpointProvider
{
    private readonly IDomainAwareModuleRegistry _domainRegistry;
    #pragma warning disable CS0414 // Field is assigned but not used
    /// <summary>
    /// Kept for constructor injection; GetEndpoints reads the domain only through the registry.
    /// </summary>
    private readonly DomainContext _domainContext;
    #pragma warning restore CS0414

    /// <summary>
    /// Initializes a new instance of the DomainAwareNavigationEndpointProvider.
    /// </summary>
    /// <param name="domainRegistry">The domain-aware module registry.</param>
    /// <param name="domainContext">The domain context.</param>
    public DomainAwareNavigationEndpointProvider(
        IDomainAwareModuleRegistry domainRegistry,
        DomainContext domainContext)
    {
        _domainRegistry = domainRegistry;
        _domainContext = domainContext;
    }

    /// <summary>
    /// Gets all visible navigation endpoints from enabled modules.
    /// </summary>
    public IEnumerable<NavigationEndpoint> GetEndpoints()
    {
        // The try covers only the GetAllEndPoints call: Select is lazy, so a throw while
        // enumerating the projection reaches the caller uncaught.
        try
        {
            // Get all endpoints from enabled modules in the current domain
            var amsEndpoints = _domainRegistry.GetAllEndPoints();

            // Convert AMS ModuleEndPoint to Core NavigationEndpoint
            return amsEndpoints.Select(ep => new NavigationEndpoint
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
            // Return empty if there's an error (e.g., no domain context)
            return Enumerable.Empty<NavigationEndpoint>();
        }
    }

    /// <summary>
    /// Maps AMS EndPointType to Core NavigationEndpointType.
    /// </summary>
    private static NavigationEndpointType MapEndpointType(EndPointType amsType)
    {
        // Any unknown endpoint type is shown in both menus rather than hidden.
        return amsType switch
        {
            EndPointType.Public => NavigationEndpointType.Public,
            EndPointType.Management => NavigationEndpointType.Management,
            _ => NavigationEndpointType.Both
        };
    }
}
