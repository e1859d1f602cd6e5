using Microsoft.EntityFrameworkCore;

namespace MelnoLia.AMS.Data;

/// <summary>
/// The current domain's own database; the host registers it against the domain context's
/// connection string.
/// </summary>
public class TenantDbContext : DbContext
{
    public TenantDbContext(DbContextOptions<TenantDbContext> options) : base(options)
    {
    }

    public DbSet<TenantUser> Users => Set<TenantUser>();
}

/// <summary>
/// A user of the tenant.
/// </summary>
public class TenantUser
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? Email { get; set; }
}
