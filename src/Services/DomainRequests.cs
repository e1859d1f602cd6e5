namespace MelnoLia.AMS.Services;

/// <summary>
/// Body of <c>POST api/domains</c>.
/// </summary>
public class CreateDomainRequest
{
    public string Hostname { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string DatabaseProvider { get; set; } = "SQLite";
    public string ConnectionString { get; set; } = string.Empty;
    public List<string> EnabledModuleIds { get; set; } = new();
    public bool IsPrimary { get; set; }
    public string? PublicThemeId { get; set; }
    public string? ProductId { get; set; }
}

/// <summary>
/// Body of <c>PUT api/domains/{id}</c>; only the fields that are set change.
/// </summary>
public class UpdateDomainRequest
{
    public string? Hostname { get; set; }
    public string? DisplayName { get; set; }
    public string? DatabaseProvider { get; set; }
    public string? ConnectionString { get; set; }
    public bool? IsActive { get; set; }
    public List<string>? EnabledModuleIds { get; set; }
    public string? PublicThemeId { get; set; }
}

/// <summary>
/// The platform-wide configuration served by <c>api/platformconfiguration</c>: the platform
/// administration host, its aliases (a JSON array) and the modules enabled there.
/// </summary>
public class PlatformInfo
{
    public string Id { get; set; } = "platform";
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public string? Hostname { get; set; }
    public string? HostnameAliasesJson { get; set; }
    public List<string> EnabledModuleIds { get; set; } = new();
}
