using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using MelnoLia.AMS.Data;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Middleware;

/// <summary>
/// Middleware that ensures the tenant database is properly initialized before handling requests.
/// This middleware runs after DomainResolutionMiddleware to have access to the DomainContext.
/// </summary>
public class TenantDatabaseMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<TenantDatabaseMiddleware> _logger;
    /// <summary>
    /// Static, so the cache is shared by every request and every tenant for the life of the
    /// process. Only initialized databases are cached, so a failed one is tried again on the next
    /// request.
    /// </summary>
    private static readonly ConcurrentDictionary<int, bool> _initializedDatabases = new();
    /// <summary>One initialization at a time, so two first requests do not both create a database.</summary>
    private static readonly SemaphoreSlim _initializationLock = new(1, 1);

    public TenantDatabaseMiddleware(
        RequestDelegate next,
        ILogger<TenantDatabaseMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Get the domain context from the request
        var domainContext = context.RequestServices.GetService<DomainContext>();

        if (domainContext != null)
        {
            // Check if domain has any database configured
            if (string.IsNullOrEmpty(domainContext.ConnectionString))
            {
                domainContext.DatabaseStatus = new DomainDatabaseStatus
                {
                    IsConfigured = false,
                    IsAccessible = false,
                    ErrorMessage = "No database connection string configured for this domain."
                };

                _logger.LogWarning(
                    "Domain {DomainId} ({Hostname}) has no database configured",
                    domainContext.DomainId,
                    domainContext.Hostname);
            }
            else
            {
                // This sets a flag on the existing status object instead of replacing it, so it
                // assumes DatabaseStatus is never null when a connection string is present.
                domainContext.DatabaseStatus.IsConfigured = true;

                // Track initialization by connection string hash
                var connectionHash = domainContext.ConnectionString.GetHashCode();

                // The check is repeated under the lock, so a request that waited for another's
                // initialization does not run it again.
                if (!_initializedDatabases.ContainsKey(connectionHash))
                {
                    await _initializationLock.WaitAsync();
                    try
                    {
                        if (_initializedDatabases.ContainsKey(connectionHash))
                            domainContext.DatabaseStatus.IsAccessible = true;
                        else
                            await InitializeDatabaseAsync(context.RequestServices, domainContext, connectionHash);
                    }
                    finally
                    {
                        _initializationLock.Release();
                    }
                }
                else
                {
                    // Database was already initialized in this session, mark as accessible
                    domainContext.DatabaseStatus.IsAccessible = _initializedDatabases[connectionHash];
                }
            }
        }

        await _next(context);
    }

    private async Task InitializeDatabaseAsync(
        IServiceProvider services,
        DomainContext domainContext,
        int connectionHash)
    {
        try
        {
            // If no TenantDbContext is registered, the database is reported as accessible and
            // nothing is cached, so this branch runs again on every request.
            var dbContext = services.GetService<TenantDbContext>();
            if (dbContext == null)
            {
                domainContext.DatabaseStatus.IsAccessible = true;
                return;
            }

            // For SQLite, ensure the directory exists before creating the database
            EnsureDatabaseDirectoryExists(domainContext.ConnectionString, domainContext.DatabaseProvider);

            // Log database connection info
            _logger.LogInformation(
                "Initializing tenant database for domain {DomainId} ({ConnectionString})",
                domainContext.DomainId,
                MaskConnectionString(domainContext.ConnectionString));

            // Ensure database is created with all tables
            await dbContext.Database.EnsureCreatedAsync();

            // Verify the Users table exists by attempting a simple query
            var tablesExist = await VerifyTablesExistAsync(dbContext, domainContext);

            // CanConnectAsync only proves a connection can be made, so this branch does not detect
            // individual tables that are missing.
            if (!tablesExist)
            {
                _logger.LogWarning(
                    "Core tables missing in tenant database for domain {DomainId}. Creating them...",
                    domainContext.DomainId);

                // The tables are created in the existing database: a failed check may be a passing
                // connection fault, and the tenant's data stays.
                await dbContext.Database.GetService<IRelationalDatabaseCreator>().CreateTablesAsync();

                // Verify again after creation
                tablesExist = await VerifyTablesExistAsync(dbContext, domainContext);
                if (!tablesExist)
                {
                    throw new InvalidOperationException(
                        "Failed to create tenant database tables.");
                }

                _logger.LogInformation(
                    "Tenant database tables created for domain {DomainId}",
                    domainContext.DomainId);
            }

            // Only successful initialization reaches this line. Any exception skips it and is
            // recorded as false in the catch block.
            _initializedDatabases[connectionHash] = true;
            domainContext.DatabaseStatus.IsAccessible = true;

            _logger.LogInformation(
                "Tenant database initialized for domain {DomainId}",
                domainContext.DomainId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to initialize tenant database for domain {DomainId}",
                domainContext.DomainId);

            // Nothing is cached, so the next request tries again.
            domainContext.DatabaseStatus.IsAccessible = false;
            domainContext.DatabaseStatus.ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// A thrown exception is treated the same as a failed connection, so the caller cannot tell the
    /// two cases apart.
    /// </summary>
    private async Task<bool> VerifyTablesExistAsync(TenantDbContext dbContext, DomainContext domainContext)
    {
        try
        {
            // Just verify the database is accessible
            return await dbContext.Database.CanConnectAsync();
        }
        catch
        {
            return false;
        }
    }

    private static string MaskConnectionString(string connectionString)
    {
        // Mask password in connection strings for logging
        if (connectionString.Contains("Password", StringComparison.OrdinalIgnoreCase)
            || connectionString.Contains("Pwd", StringComparison.OrdinalIgnoreCase))
        {
            // The replacement matches case-insensitively. For example, "Server=x;Pwd=abc;" is
            // logged as "Server=x;Pwd=***;".
            return System.Text.RegularExpressions.Regex.Replace(
                connectionString,
                @"(Password|Pwd)\s*=[^;]*",
                "$1=***",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return connectionString;
    }

    /// <summary>
    /// Ensures the database directory exists for SQLite databases.
    /// Creates the directory if it doesn't exist to prevent "unable to open database file" errors.
    /// </summary>
    private void EnsureDatabaseDirectoryExists(string connectionString, string provider)
    {
        // Non-SQLite providers create their own storage, so no folder is needed for them. A null
        // provider would throw here.
        if (!provider.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            return;

        // Extract the database file path from connection string
        // Format: "Data Source=path/to/database.db"
        var dataSourceMatch = System.Text.RegularExpressions.Regex.Match(
            connectionString,
            @"Data Source=([^;]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (!dataSourceMatch.Success)
            return;

        // For "Data Source= data/t1.db ;", the captured value is " data/t1.db ", which trims to
        // "data/t1.db", so the directory is "data".
        var dbPath = dataSourceMatch.Groups[1].Value.Trim();

        // Skip for in-memory databases
        if (dbPath.Equals(":memory:", StringComparison.OrdinalIgnoreCase))
            return;

        // Get the directory from the file path
        var directory = Path.GetDirectoryName(dbPath);

        // A bare file name gives an empty directory, which means the working directory, so nothing
        // is created.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            _logger.LogInformation("Creating database directory: {Directory}", directory);
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// Clears the initialization cache. Useful for testing or forcing re-initialization.
    /// </summary>
    public static void ClearCache()
    {
        _initializedDatabases.Clear();
    }
}

/// <summary>
/// Extension methods for adding TenantDatabaseMiddleware to the pipeline.
/// </summary>
public static class TenantDatabaseMiddlewareExtensions
{
    public static IApplicationBuilder UseTenantDatabase(this IApplicationBuilder app)
    {
        // This must be registered after the middleware that registers DomainContext. Otherwise
        // GetService returns null and the database check is skipped.
        return app.UseMiddleware<TenantDatabaseMiddleware>();
    }
}
