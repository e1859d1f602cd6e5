/*
 * Keeps a process-wide cache of domain records fetched from an HTTP API and answers hostname, Id,
 * default-domain and module lookups from it. Public reads that await EnsureCacheAsync reload the
 * cache under one semaphore once the expiry passes, and a failed or empty API answer falls back to
 * domains from configuration. Create, update, delete and set-primary calls go to the API first and
 * then force a reload, so the cache follows the server. A second, separately locked cache holds
 * the platform configuration used when no domain applies.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Service implementation for domain management
/// </summary>
public class DomainService : IDomainService
{
    // Static cache - shared across all circuits
    private static readonly ConcurrentDictionary<string, DomainInfo> _domainsByHostname = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed with the default comparer, so Id lookups are case-sensitive, unlike the hostname map
    /// above.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DomainInfo> _domainsById = new();
    /// <summary>
    /// Module ids per domain Id, held as set copies; the module queries read this map before the
    /// record's own list, so a value written here takes precedence.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<string>> _domainModules = new();
    /// <summary>
    /// MinValue marks the cache as stale, so the next EnsureCacheAsync call loads.
    /// </summary>
    private static DateTime _cacheExpiry = DateTime.MinValue;
    /// <summary>
    /// Serializes every load, from EnsureCacheAsync or RefreshCacheAsync, across all instances of
    /// this service.
    /// </summary>
    private static readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Set by the last primary record cached or by the configuration fallback; when null,
    /// GetDefaultDomainAsync builds its own default.
    /// </summary>
    private static DomainInfo? _defaultDomain;

    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DomainService> _logger;
    private readonly TimeSpan _cacheDuration;
    private readonly DeploymentConfigurationService _deploymentService;

    public DomainService(
        HttpClient httpClient,
        IConfiguration configuration,
        DeploymentConfigurationService deploymentService,
        ILogger<DomainService> logger)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _deploymentService = deploymentService;
        _logger = logger;

        // Cache duration from configuration (default 5 minutes)
        var cacheMinutes = configuration.GetValue<int?>("MelnoLia:Domains:CacheDurationMinutes") ?? 5;
        // A configured value of 10 gives a ten-minute lifetime to both the domain and the platform
        // caches; without it the lifetime is 5 minutes.
        _cacheDuration = TimeSpan.FromMinutes(cacheMinutes);
        _logger.LogDebug("Domain cache duration set to {Minutes} minutes", cacheMinutes);

        // Set the base address for API calls
        var apiBase = configuration["MelnoLia:SharedAuth:ApiBaseUrl"]
                     ?? configuration["Auth:ApiBaseUrl"]
                     ?? "http://localhost:5090";
        // The trailing slash keeps relative paths appended: with a base ending in /auth,
        // "api/domains" resolves under /auth/ instead of replacing the auth segment.
        _httpClient.BaseAddress = new Uri(apiBase.TrimEnd('/') + "/");
    }

    public async Task<DomainInfo?> ResolveDomainAsync(string hostname)
    {
        await EnsureCacheAsync();

        _logger.LogDebug("Resolving domain for hostname: {Hostname}. Cache has {Count} domains",
            hostname, _domainsByHostname.Count);
        // The key list is joined only when debug logging is on, so the join isn't paid on every
        // call.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            var cachedKeys = string.Join(", ", _domainsByHostname.Keys);
            _logger.LogDebug("Cached hostnames: {Hostnames}", cachedKeys);
        }

        // Try exact match first
        if (_domainsByHostname.TryGetValue(hostname, out var domain))
        {
            _logger.LogDebug("Exact match found for {Hostname}: {DomainId} ({DisplayName}), Active: {IsActive}",
                hostname, domain.Id, domain.DisplayName, domain.IsActive);
            // An inactive match returns null at once, and the www variants below are not tried.
            return domain.IsActive ? domain : null;
        }

        // Try without www prefix
        if (hostname.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            var withoutWww = hostname[4..];
            _logger.LogDebug("Trying without www prefix: {WithoutWww}", withoutWww);
            if (_domainsByHostname.TryGetValue(withoutWww, out domain))
            {
                _logger.LogDebug("Match found without www: {DomainId} ({DisplayName}), Active: {IsActive}",
                    domain.Id, domain.DisplayName, domain.IsActive);
                return domain.IsActive ? domain : null;
            }
        }

        // Try with www prefix
        if (!hostname.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            var withWww = $"www.{hostname}";
            _logger.LogDebug("Trying with www prefix: {WithWww}", withWww);
            if (_domainsByHostname.TryGetValue(withWww, out domain))
            {
                _logger.LogDebug("Match found with www: {DomainId} ({DisplayName}), Active: {IsActive}",
                    domain.Id, domain.DisplayName, domain.IsActive);
                return domain.IsActive ? domain : null;
            }
        }

        _logger.LogWarning("No domain match for {Hostname}. Checked exact, www-prefix, and no-www variants.", hostname);
        return null;
    }

    public async Task<DomainInfo?> GetDefaultDomainAsync()
    {
        await EnsureCacheAsync();
        // Null here means no cached record is primary and the configuration fallback hasn't run;
        // the fallback below is then built anew on each call and never added to the cache.
        if (_defaultDomain != null)
        {
            return _defaultDomain;
        }

        // Return a fallback default domain
        return new DomainInfo
        {
            Id = "default",
            Hostname = "*",
            DisplayName = "Default",
            IsActive = true,
            IsPrimary = true,
            DatabaseProvider = _configuration["MelnoLia:Domains:Default:DatabaseProvider"] ?? "SQLite",
            ConnectionString = _configuration["MelnoLia:Domains:Default:ConnectionString"] ?? "Data Source=default.db"
        };
    }

    public async Task<IEnumerable<DomainInfo>> GetAllDomainsAsync()
    {
        await EnsureCacheAsync();
        // Copies the values into a list so callers iterate a snapshot that later cache writes
        // don't change.
        return _domainsById.Values.ToList();
    }

    public async Task<DomainInfo?> GetDomainByIdAsync(string domainId)
    {
        await EnsureCacheAsync();
        return _domainsById.TryGetValue(domainId, out var domain) ? domain : null;
    }

    public async Task<DomainInfo?> CreateDomainAsync(CreateDomainRequest request)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("api/domains", request);
            // A non-success status throws here, is logged below and rethrown, and the cache is
            // left untouched.
            response.EnsureSuccessStatusCode();

            var domain = await response.Content.ReadFromJsonAsync<DomainInfo>();
            if (domain != null)
            {
                // The cache is written immediately and then reloaded, so the entry made here only
                // lasts until RefreshCacheAsync replaces it.
                UpdateCache(domain);
            }

            // Runs even when the response body was empty, so the cache still picks up the server's
            // state.
            await RefreshCacheAsync();
            return domain;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create domain {Hostname}", request.Hostname);
            throw;
        }
    }

    public async Task<DomainInfo?> UpdateDomainAsync(string domainId, UpdateDomainRequest request)
    {
        try
        {
            var response = await _httpClient.PutAsJsonAsync($"api/domains/{domainId}", request);
            response.EnsureSuccessStatusCode();

            var domain = await response.Content.ReadFromJsonAsync<DomainInfo>();
            if (domain != null)
            {
                // If the update changed the hostname, the old hostname key stays until the reload
                // below drops it.
                UpdateCache(domain);
            }

            await RefreshCacheAsync();
            return domain;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update domain {DomainId}", domainId);
            throw;
        }
    }

    public async Task DeleteDomainAsync(string domainId)
    {
        try
        {
            var response = await _httpClient.DeleteAsync($"api/domains/{domainId}");
            response.EnsureSuccessStatusCode();

            // Remove from cache
            if (_domainsById.TryRemove(domainId, out var domain))
            {
                // The hostname key comes from the removed record, so both maps are pruned before
                // the reload.
                _domainsByHostname.TryRemove(domain.Hostname, out _);
                _domainModules.TryRemove(domainId, out _);
            }

            await RefreshCacheAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete domain {DomainId}", domainId);
            throw;
        }
    }

    public async Task SetPrimaryDomainAsync(string domainId)
    {
        try
        {
            var response = await _httpClient.PostAsync($"api/domains/{domainId}/set-primary", null);
            response.EnsureSuccessStatusCode();

            // Nothing changes locally; the reload picks up the new IsPrimary flags, and
            // UpdateCache makes the last primary record the default.
            await RefreshCacheAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set primary domain {DomainId}", domainId);
            throw;
        }
    }

    public async Task<bool> SetDomainActiveAsync(string domainId, bool isActive)
    {
        try
        {
            var updateData = new UpdateDomainRequest
            {
                IsActive = isActive
            };
            // Failures are already logged inside UpdateDomainAsync; here they become a false
            // result instead of an exception.
            await UpdateDomainAsync(domainId, updateData);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public IEnumerable<string> GetEnabledModulesForDomain(string domainId)
    {
        // No cache load is awaited, so before the first load or after expiry this answers from
        // whatever is cached, and the set itself is returned rather than a copy.
        if (_domainModules.TryGetValue(domainId, out var modules))
        {
            return modules;
        }

        if (_domainsById.TryGetValue(domainId, out var domain))
        {
            return domain.EnabledModuleIds;
        }

        return [];
    }

    public bool IsModuleEnabledForDomain(string domainId, string moduleId)
    {
        // Module ids match case-sensitively, since the sets use the default string comparer.
        if (_domainModules.TryGetValue(domainId, out var modules))
        {
            return modules.Contains(moduleId);
        }

        if (_domainsById.TryGetValue(domainId, out var domain))
        {
            return domain.EnabledModuleIds.Contains(moduleId);
        }

        return true; // Default allow if domain not found
    }

    public async Task SetDomainModulesAsync(string domainId, IEnumerable<string> moduleIds)
    {
        // Materialized once so the caller's sequence is enumerated a single time for both the
        // request and the cache entry.
        var moduleList = moduleIds.ToList();
        try
        {
            var updateData = new UpdateDomainRequest
            {
                EnabledModuleIds = moduleList
            };
            await UpdateDomainAsync(domainId, updateData);
            // Written after UpdateDomainAsync's reload, so the requested list replaces whatever
            // module set that reload cached.
            _domainModules[domainId] = [.. moduleList];
        }
        catch (Exception ex)
        {
            // The failure is logged here as well as inside UpdateDomainAsync before being
            // rethrown.
            _logger.LogError(ex, "Failed to set modules for domain {DomainId}", domainId);
            throw;
        }
    }

    public async Task<(bool Success, string? Error)> TestDatabaseConnectionAsync(string connectionString, string provider)
    {
        try
        {
            var request = new { ConnectionString = connectionString, Provider = provider };
            var response = await _httpClient.PostAsJsonAsync("api/domains/test-db", request);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                // A 400 response with body "bad provider" yields (false, "HTTP BadRequest: bad
                // provider"); every failure, thrown or returned, ends as a false tuple and never
                // as an exception.
                return (false, $"HTTP {response.StatusCode}: {error}");
            }

            var result = await response.Content.ReadFromJsonAsync<DbTestResult>();
            if (result == null)
            {
                return (false, "Failed to parse test result");
            }
            return (result.Success, result.Error);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task RefreshCacheAsync()
    {
        await _refreshLock.WaitAsync();
        try
        {
            // Nothing is cleared before loading, so readers running without the lock never see an
            // empty cache; the load drops the domains the API no longer lists.
            _cacheExpiry = DateTime.MinValue;

            await LoadDomainsFromApiAsync();
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task EnsureCacheAsync()
    {
        // The expiry is read without the lock here, and a stale read only sends the caller on to
        // the locked check below.
        if (DateTime.UtcNow < _cacheExpiry)
        {
            return;
        }

        await _refreshLock.WaitAsync();
        try
        {
            // Double-check after acquiring lock
            if (DateTime.UtcNow < _cacheExpiry)
            {
                return;
            }

            await LoadDomainsFromApiAsync();
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task LoadDomainsFromApiAsync()
    {
        try
        {
            _logger.LogDebug("Loading domain configurations from API");
            var response = await _httpClient.GetAsync("api/domains");
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to load domains from API: {StatusCode}", response.StatusCode);
                // Each path through this method ends with the expiry pushed forward, this fallback
                // included, so after an API failure the configured domains are served for a full
                // cache period before the API is tried again.
                LoadDomainsFromConfiguration();
                return;
            }

            var domains = await response.Content.ReadFromJsonAsync<DomainInfo[]>();
            // An empty list is handled like a failure: configured domains are merged over the
            // existing cache and nothing is removed.
            if (domains == null || domains.Length == 0)
            {
                LoadDomainsFromConfiguration();
                return;
            }

            // A later entry with the same hostname or Id overwrites an earlier one; entries the API
            // no longer lists, by Id or by hostname, are dropped afterwards.
            foreach (var domain in domains)
            {
                UpdateCache(domain);
            }
            // Keys is a snapshot, so removing entries while iterating it is allowed; Ids compare
            // case-sensitively here, while hostnames below ignore case.
            foreach (var id in _domainsById.Keys.Except(domains.Select(d => d.Id)))
            {
                _domainsById.TryRemove(id, out _);
                _domainModules.TryRemove(id, out _);
            }
            foreach (var hostname in _domainsByHostname.Keys.Except(domains.Select(d => d.Hostname), StringComparer.OrdinalIgnoreCase))
                _domainsByHostname.TryRemove(hostname, out _);
            // When the loop met a primary record, _defaultDomain is that same object and stays;
            // otherwise an earlier default is cleared unless DomainInfo's equality matches it to a
            // loaded entry.
            if (_defaultDomain != null && !domains.Contains(_defaultDomain))
                _defaultDomain = null;
            _cacheExpiry = DateTime.UtcNow.Add(_cacheDuration);
            _logger.LogDebug("Loaded {Count} domain configurations", domains.Length);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load domains from API, using configuration fallback");
            LoadDomainsFromConfiguration();
        }
    }

    private void LoadDomainsFromConfiguration()
    {
        // Try MelnoLia:Domains:Configured array
        var configuredDomains = _configuration.GetSection("MelnoLia:Domains:Configured")
            .Get<DomainConfigSection[]>();

        // Get returns null when the section is absent, leaving only the default below to be set.
        if (configuredDomains != null)
        {
            foreach (var cd in configuredDomains)
            {
                var domain = new DomainInfo
                {
                    // A domain configured again keeps the Id it was cached under.
                    Id = _domainsByHostname.TryGetValue(cd.Hostname, out var cached) ? cached.Id : Guid.NewGuid().ToString(),
                    Hostname = cd.Hostname,
                    DisplayName = cd.DisplayName ?? cd.Hostname,
                    IsActive = true,
                    IsPrimary = false,
                    DatabaseProvider = cd.DatabaseProvider ?? "SQLite",
                    ConnectionString = cd.ConnectionString ?? "",
                    EnabledModuleIds = [.. (cd.Modules?.ToList() ?? [])],
                    PublicThemeId = cd.PublicThemeId
                };
                UpdateCache(domain);
            }
        }

        // Set default from configuration
        var defaultSection = _configuration.GetSection("MelnoLia:Domains:Default");
        // The configured default replaces any primary default, and it is not put in the Id or
        // hostname maps, so an Id lookup for "default" returns null.
        _defaultDomain = new DomainInfo
        {
            Id = "default",
            Hostname = defaultSection["Hostname"] ?? "*",
            DisplayName = "Default",
            IsActive = true,
            IsPrimary = true,
            DatabaseProvider = defaultSection["DatabaseProvider"] ?? "SQLite",
            ConnectionString = defaultSection["ConnectionString"] ?? "Data Source=default.db"
        };

        _cacheExpiry = DateTime.UtcNow.Add(_cacheDuration);
    }

    private void UpdateCache(DomainInfo domain)
    {
        // A record overwrites any entry with the same Id or hostname; a changed hostname leaves
        // its old key until a full API load removes it.
        _domainsById[domain.Id] = domain;
        _domainsByHostname[domain.Hostname] = domain;
        // The module set is a copy, so later writes to this map don't alter the record's own list.
        _domainModules[domain.Id] = [.. domain.EnabledModuleIds];

        if (domain.IsPrimary)
        {
            // With several primary records, the last one cached becomes the default.
            _defaultDomain = domain;
        }
    }

    // Platform configuration caching
    private static PlatformInfo? _platformConfig;
    /// <summary>
    /// Own expiry and lock, separate from the domain cache but using the same duration.
    /// </summary>
    private static DateTime _platformCacheExpiry = DateTime.MinValue;
    private static readonly SemaphoreSlim _platformRefreshLock = new(1, 1);

    /// <summary>
    /// Gets platform configuration for platform admin mode (domain-less mode).
    /// </summary>
    public async Task<PlatformInfo?> GetPlatformConfigurationAsync()
    {
        // Check if we have a valid cached configuration
        if (_platformConfig != null && DateTime.UtcNow < _platformCacheExpiry)
        {
            return _platformConfig;
        }

        // Checked again under the lock so callers that queued behind one load reuse its result.
        await _platformRefreshLock.WaitAsync();
        try
        {
            // Double-check after acquiring lock
            if (_platformConfig != null && DateTime.UtcNow < _platformCacheExpiry)
            {
                return _platformConfig;
            }

            // Query the dedicated platform configuration endpoint
            var response = await _httpClient.GetAsync("api/platformconfiguration");
            // A non-success status neither caches nor throws; the default built below is returned,
            // and the next call asks the API again.
            if (response.IsSuccessStatusCode)
            {
                _platformConfig = await response.Content.ReadFromJsonAsync<PlatformInfo>();
                // If the body deserializes to null, the expiry is still set, but the null config
                // fails the fast-path test, so the next call reloads.
                _platformCacheExpiry = DateTime.UtcNow.Add(_cacheDuration);
                _logger.LogDebug("Platform configuration loaded: {ModuleCount} modules enabled",
                    _platformConfig?.EnabledModuleIds?.Count ?? 0);
                return _platformConfig;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load platform configuration from API");
        }
        finally
        {
            // Runs on every path, including the returns inside the try, so the lock is never left
            // held.
            _platformRefreshLock.Release();
        }

        // Return default platform configuration (no modules by default in platform mode)
        return new PlatformInfo
        {
            Id = "platform",
            DisplayName = "Platform Admin",
            IsActive = true
        };
    }

    /// <summary>
    /// Gets the list of enabled module IDs for platform admin mode
    /// </summary>
    public IEnumerable<string> GetPlatformEnabledModules()
    {
        // Reads only what an earlier GetPlatformConfigurationAsync cached; before a successful
        // load, or after a refresh whose reload failed, it is empty.
        return _platformConfig?.EnabledModuleIds ?? [];
    }

    /// <summary>
    /// Refreshes the platform configuration cache. Call this after changes to platform configuration.
    /// </summary>
    public async Task RefreshPlatformConfigurationAsync()
    {
        // Clear the cache first
        await _platformRefreshLock.WaitAsync();
        try
        {
            // Cleared under the same lock the loader takes, so the reload below cannot find a
            // still-valid entry.
            _platformConfig = null;
            _platformCacheExpiry = DateTime.MinValue;
        }
        finally
        {
            _platformRefreshLock.Release();
        }

        // Reload the configuration
        await GetPlatformConfigurationAsync();
        // Reads the static field, so a failed reload logs a count of 0 and not the returned
        // fallback's modules.
        _logger.LogInformation("Platform configuration cache refreshed with {ModuleCount} enabled modules",
            _platformConfig?.EnabledModuleIds?.Count ?? 0);
    }
}

internal class DomainConfigSection
{
    /// <summary>
    /// Defaults to empty, so a configured entry without a Hostname is cached under the empty
    /// hostname.
    /// </summary>
    public string Hostname { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? DatabaseProvider { get; set; }
    public string? ConnectionString { get; set; }
    public string[]? Modules { get; set; }
    public string? PublicThemeId { get; set; }
}

/// <summary>
/// Shape of the JSON body read from the test-db endpoint.
/// </summary>
internal class DbTestResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
