namespace MelnoLia.ModuleRepository.Models;

/// <summary>
/// A module repository the host may install from; the enabled one of lowest Priority is primary.
/// </summary>
public class RepositoryConfiguration
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>Sent as the X-Api-Key header when set.</summary>
    public string? ApiKey { get; set; }
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; }
}

/// <summary>
/// One version of a module as the repository describes it.
/// </summary>
public class ModulePackage
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<ModuleDependency> Dependencies { get; set; } = new();
    /// <summary>Lower-case hex SHA-256 of the package file.</summary>
    public string? Sha256 { get; set; }
    /// <summary>Signature of the package file, made with the repository's key.</summary>
    public byte[]? Signature { get; set; }
    public string? SignatureAlgorithm { get; set; }
    public string? DownloadUrl { get; set; }
}

/// <summary>
/// A module another module needs; the constraint is ">= x.y.z" or an exact version.
/// </summary>
public class ModuleDependency
{
    public string ModuleId { get; set; } = string.Empty;
    public string VersionConstraint { get; set; } = string.Empty;
}

/// <summary>
/// A product: an ordered set of modules with their configuration and a theme.
/// </summary>
public class ProductPackage
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<ProductModule> Modules { get; set; } = new();
    public string? Theme { get; set; }
}

public class ProductModule
{
    public string ModuleId { get; set; } = string.Empty;
    public string? VersionConstraint { get; set; }
    public int Order { get; set; }
    public bool Required { get; set; } = true;
    /// <summary>Written to the module's configuration file when the product is installed.</summary>
    public Dictionary<string, object> Configuration { get; set; } = new();
}

/// <summary>
/// Whether the repository can serve every module of a product version.
/// </summary>
public class ProductCompatibilityResult
{
    public bool IsCompatible { get; set; }
    public List<string> Warnings { get; set; } = new();
}

/// <summary>A module pinned for a tenant's agents; a null TenantId is the platform default.</summary>
public sealed record TenantTargetPolicyDto(Guid? TenantId, string ModuleId, string Channel, string RequiredVersion);

/// <summary>A role an agent belongs to.</summary>
public sealed record AgentRoleDto(Guid Id, string Name);

/// <summary>A module pinned for the agents of a role.</summary>
public sealed record RoleTargetPolicyDto(Guid? RoleId, string ModuleId, string Channel, string RequiredVersion);
