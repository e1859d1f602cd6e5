namespace MelnoLia.AMS.Models;

/// <summary>
/// A page (or API route) a module offers, as listed in menus and routed by the host.
/// </summary>
public class ModuleEndPoint
{
    public string Text { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public EndPointType Type { get; set; } = EndPointType.Public;
    public int Order { get; set; }
    public bool VisibleInMenu { get; set; } = true;
    /// <summary>Shown to signed-out users as well.</summary>
    public bool Anonymous { get; set; }
    /// <summary>Shown only while signed out (e.g. a login page).</summary>
    public bool LoggedOutOnly { get; set; }
    /// <summary>Comma-separated roles that may see the endpoint; empty means any signed-in user.</summary>
    public string? Roles { get; set; }
    /// <summary>Filled in by the registry when the module is registered.</summary>
    public string? ModuleName { get; set; }
    public bool IsPlatformAdminOnly { get; set; }

    /// <summary>True when no roles are required or the user holds one of them (case-insensitive).</summary>
    public bool CanAccess(IEnumerable<string> userRoles)
    {
        if (string.IsNullOrWhiteSpace(Roles))
            return true;
        var required = Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return userRoles.Any(r => required.Contains(r, StringComparer.OrdinalIgnoreCase));
    }
}
