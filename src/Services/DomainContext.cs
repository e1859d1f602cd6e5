namespace MelnoLia.AMS.Services;

/// <summary>
/// Represents the current domain context for multi-domain mode.
/// Scoped per-request/circuit to provide the current domain information.
/// Also supports MelnoLia App mode where context comes from an AppRegistration.
/// </summary>
public class DomainContext
{
    /// <summary>
    /// The current domain information (GarnoVex mode).
    /// Null if not in multi-domain mode or domain not yet resolved.
    /// </summary>
    public DomainInfo? CurrentDomain { get; set; }

    /// <summary>
    /// The current app registration (MelnoLia App mode).
    /// Null if running as a GarnoVex deployment.
    /// </summary>
    public Models.AppRegistration? CurrentApp { get; set; }

    /// <summary>
    /// True if running as a MelnoLia App deployment (AppMode).
    /// </summary>
    public bool IsAppMode => CurrentApp != null;

    /// <summary>
    /// The hostname for the current request/circuit.
    /// </summary>
    public string Hostname { get; set; } = string.Empty;

    /// <summary>
    /// True if multi-domain mode is enabled.
    /// </summary>
    public bool IsMultiDomainMode { get; set; }

    /// <summary>
    /// True if accessing the platform admin dashboard.
    /// </summary>
    public bool IsPlatformAdminMode { get; set; }

    /// <summary>
    /// The default/fallback connection string from appsettings.
    /// </summary>
    public string DefaultConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// The default/fallback database provider from appsettings.
    /// </summary>
    public string DefaultDatabaseProvider { get; set; } = "SQLite";

    /// <summary>
    /// True if a domain should show the holding page (no custom db).
    /// </summary>
    public bool ShowHoldingPage { get; set; }

    /// <summary>
    /// True if the platform needs to complete initial database setup.
    /// </summary>
    public bool ShowPlatformSetup { get; set; }

    /// <summary>
    /// Status of the domain's database configuration.
    /// </summary>
    public DomainDatabaseStatus DatabaseStatus { get; set; } = new();

    /// <summary>
    /// True if this is a tenant domain (not the admin domain).
    /// </summary>
    public bool IsTenantMode => IsMultiDomainMode && CurrentDomain != null && !IsPlatformAdminMode;

    /// <summary>
    /// True if the platform configuration has been loaded.
    /// This is used to prevent the empty "default" domain from being created
    /// before the platform configuration is loaded from settings.
    /// </summary>
    public bool IsPlatformConfigurationLoaded { get; set; }

    /// <summary>
    /// Gets the app ID or domain ID for the current context (or "default" if neither is set).
    /// </summary>
    public string DomainId => CurrentApp?.Id ?? CurrentDomain?.Id ?? "default";

    /// <summary>
    /// Gets the connection string for the current domain.
    /// Falls back to default if not configured.
    /// </summary>
    public string ConnectionString => CurrentDomain?.ConnectionString ?? DefaultConnectionString;

    /// <summary>
    /// Gets the database provider for the current domain.
    /// Falls back to default if not configured.
    /// </summary>
    public string DatabaseProvider => CurrentDomain?.DatabaseProvider ?? DefaultDatabaseProvider;

    /// <summary>
    /// True if this is the primary/main domain.
    /// </summary>
    public bool IsPrimaryDomain => CurrentDomain?.IsPrimary ?? true;

    /// <summary>
    /// True if the current domain is active.
    /// </summary>
    public bool IsActive => CurrentDomain?.IsActive ?? true;

    /// <summary>
    /// The theme ID to use for public (non-authenticated) visitors on this domain.
    /// </summary>
    public string? PublicThemeId => CurrentDomain?.PublicThemeId;

    /// <summary>
    /// The product ID for this domain (optional - for reference only).
    /// </summary>
    public string? ProductId => CurrentDomain?.ProductId;

    /// <summary>
    /// True if the current domain requires database setup (no connection configured).
    /// </summary>
    public bool RequiresDatabaseSetup => !DatabaseStatus.IsConfigured;

    /// <summary>
    /// Null means not overridden; setting it, even to an empty list, replaces the domain's own
    /// list.
    /// </summary>
    private List<string>? _enabledModuleIds;

    /// <summary>
    /// Gets or sets the list of enabled module IDs for the current domain.
    /// If not set explicitly, falls back to domain's enabled modules list.
    /// </summary>
    public List<string> EnabledModuleIds
    {
        // Order: explicit override, then the current domain's list, then a new empty list. The
        // empty fallback is a fresh object each read, so adding to it is lost; the domain's list
        // is returned by reference, so adding to it changes the DomainInfo.
        get => _enabledModuleIds ?? CurrentDomain?.EnabledModuleIds ?? new List<string>();
        set => _enabledModuleIds = value;
    }
}

/// <summary>
/// Represents the status of a domain's database.
/// </summary>
public class DomainDatabaseStatus
{
    /// <summary>
    /// True if the domain has a database connection configured.
    /// </summary>
    public bool IsConfigured { get; set; }

    /// <summary>
    /// True if the database is accessible (can connect).
    /// </summary>
    public bool IsAccessible { get; set; }

    /// <summary>
    /// True if database setup is required (not configured).
    /// </summary>
    public bool RequiresSetup => !IsConfigured;

    /// <summary>
    /// Error message if database is configured but not accessible.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Represents information about a registered domain.
/// </summary>
public class DomainInfo
{
    /// <summary>
    /// Unique identifier for this domain.
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// The hostname for this domain (e.g., "tenant1.example.com").
    /// </summary>
    public required string Hostname { get; set; }

    /// <summary>
    /// Display name for this domain.
    /// </summary>
    public required string DisplayName { get; set; }

    /// <summary>
    /// Database provider for this domain: "PostgreSQL", "SQLServer", or "SQLite".
    /// </summary>
    public string DatabaseProvider { get; set; } = "SQLite";

    /// <summary>
    /// Connection string for this domain's database.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// List of module IDs that are enabled for this domain.
    /// </summary>
    public List<string> EnabledModuleIds { get; set; } = new();

    /// <summary>
    /// True if this is the primary/main domain.
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// True if this domain is currently active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Domain-specific settings as JSON.
    /// Stored as a generic object for flexibility.
    /// </summary>
    public string SettingsJson { get; set; } = "{}";

    /// <summary>
    /// True if this domain is the admin domain (origin of multi-domain mode).
    /// </summary>
    public bool IsAdminDomain { get; set; }
    
    /// <summary>
    /// The theme ID to use for public (non-authenticated) visitors on this domain.
    /// This creates a distinct brand identity across different domains/products.
    /// </summary>
    public string? PublicThemeId { get; set; }
    
    /// <summary>
    /// The product ID associated with this domain (optional - for reference only).
    /// </summary>
    public string? ProductId { get; set; }
}
