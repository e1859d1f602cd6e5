namespace MelnoLia.Core.Services;

/// <summary>
/// Supplies the navigation entries the shell shows.
/// </summary>
public interface INavigationEndpointProvider
{
    IEnumerable<NavigationEndpoint> GetEndpoints();
}

/// <summary>
/// One navigation entry.
/// </summary>
public class NavigationEndpoint
{
    public string Text { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public NavigationEndpointType Type { get; set; }
    public bool VisibleInMenu { get; set; } = true;
    public int Order { get; set; }
}

/// <summary>
/// Which menu a navigation entry belongs to.
/// </summary>
public enum NavigationEndpointType
{
    Public,
    Management,
    Both,
    Other
}
