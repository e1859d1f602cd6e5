using System.Text.Json;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Middleware;

/// <summary>
/// Middleware for resolving the current domain based on the request hostname.
/// </summary>
public class DomainResolutionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<DomainResolutionMiddleware> _logger;
    private readonly IConfiguration _configuration;

    public DomainResolutionMiddleware(RequestDelegate next, ILogger<DomainResolutionMiddleware> logger, IConfiguration configuration)
    {
        _next = next;
        _logger = logger;
        _configuration = configuration;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Get or create the domain context
        var domainContext = context.RequestServices.GetRequiredService<DomainContext>();
        
        // Read the deployment mode from configuration with the correct key path
        var deploymentModeString = _configuration["MelnoLia:DeploymentMode"] 
            ?? _configuration["AMS:Deployment:Mode"] // Backward compatibility
            ?? "Single";
            
        // An unrecognised mode string falls back to Single instead of failing, so a typo in
        // configuration silently disables multi-domain resolution.
        var deploymentMode = Enum.TryParse<DeploymentMode>(deploymentModeString, true, out var parsedMode) 
            ? parsedMode 
            : DeploymentMode.Single;
            
        domainContext.IsMultiDomainMode = deploymentMode == DeploymentMode.Multi;
        // The host excludes the port, so "example.com:5000" and "example.com" resolve identically.
        domainContext.Hostname = context.Request.Host.Host;

        // Populate database settings from configuration
        PopulateDefaultConnectionSettings(domainContext);

        if (domainContext.IsMultiDomainMode)
        {
            // Any exception inside resolution is logged and swallowed there, so the request always
            // continues with whatever state was set before the failure.
            await ResolveMultiDomainContextAsync(context, domainContext);
            // The RedirectToPrimary fallback has answered the request (a redirect or a 404).
            if (context.Response.StatusCode != StatusCodes.Status200OK)
                return;
        }
        else
        {
            // Single-domain mode: use the configured domain or default
            domainContext.CurrentDomain = null; // Will use default domain
            domainContext.ShowPlatformSetup = false;
        }

        // Store the resolved information in HttpContext.Items for global access
        context.Items["DomainContext"] = domainContext;
        // DomainId is copied out separately so code reading HttpContext.Items needs no
        // DomainContext cast.
        context.Items["DomainId"] = domainContext.DomainId;

        await _next(context);
    }

    private void PopulateDefaultConnectionSettings(DomainContext domainContext)
    {
        // Populate default connection settings from configuration
        domainContext.DefaultConnectionString = _configuration["MelnoLia:Database:ConnectionString"] 
            ?? _configuration["MelnoLia:Domains:Default:ConnectionString"] 
            ?? _configuration["ConnectionStrings:DefaultConnection"]
            ?? _configuration["Database:ConnectionString"]
            ?? string.Empty;
            
        domainContext.DefaultDatabaseProvider = _configuration["MelnoLia:Database:Provider"] 
            ?? _configuration["MelnoLia:Domains:Default:DatabaseProvider"] 
            ?? _configuration["Database:Provider"]
            ?? "SQLite";
    }

    private async Task ResolveMultiDomainContextAsync(HttpContext context, DomainContext domainContext)
    {
        var hostname = context.Request.Host.Host;
        
        try
        {
            // Resolved per request because the domain service comes from the request's service
            // scope.
            var domainService = context.RequestServices.GetRequiredService<IDomainService>();

            // Check if platform configuration exists
            var platformConfig = await domainService.GetPlatformConfigurationAsync();

            // Handle fresh install - no platform hostname configured
            if (platformConfig == null || string.IsNullOrWhiteSpace(platformConfig.Hostname))
            {
                // No platform hostname configured - show setup mode
                domainContext.ShowPlatformSetup = true;
                // Setup takes priority over every other mode: without a platform hostname no
                // alias, tenant or fallback check runs.
                domainContext.IsPlatformAdminMode = false;
                domainContext.CurrentDomain = null;
                _logger.LogWarning(
                    "Platform hostname not configured. Showing setup page for hostname: {Hostname}",
                    hostname);
                return;
            }

            // Check if this is the platform management domain
            var isPlatformHostname = false;
            
            // After the early return above, this condition always holds; the hostname is known to
            // be non-empty here.
            if (platformConfig != null && !string.IsNullOrEmpty(platformConfig.Hostname))
            {
                // Exact primary hostname match (case-insensitive for domain names)
                isPlatformHostname = hostname.Equals(platformConfig.Hostname, StringComparison.OrdinalIgnoreCase);
                
                // Check aliases if not yet matched
                if (!isPlatformHostname && !string.IsNullOrEmpty(platformConfig.HostnameAliasesJson) && platformConfig.HostnameAliasesJson != "[]")
                {
                    try
                    {
                        var aliases = JsonSerializer.Deserialize<string[]>(platformConfig.HostnameAliasesJson);
                        if (aliases != null && aliases.Length > 0)
                        {
                            isPlatformHostname = aliases.Any(alias =>
                                hostname.Equals(alias, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                    catch
                    {
                        // Malformed alias JSON only means aliases are ignored; the primary
                        // hostname match still applies and the request falls through to tenant
                        // lookup.
                        _logger.LogWarning("Failed to deserialize platform hostname aliases from PlatformConfiguration");
                    }
                }
            }
            
            // Check if this is the platform management hostname
            if (isPlatformHostname)
            {
                // Platform management mode
                domainContext.IsPlatformAdminMode = true;
                domainContext.CurrentDomain = null;
                
                // Apply platform-level enabled module IDs
                if (platformConfig != null)
                {
                    // The platform host uses the platform-level module list rather than any
                    // tenant's list.
                    domainContext.EnabledModuleIds = platformConfig.EnabledModuleIds;
                    domainContext.IsPlatformConfigurationLoaded = true;
                }
                
                _logger.LogInformation(
                    "Entering Platform mode for hostname: {Hostname} with {ModuleCount} enabled modules (config loaded: {ConfigLoaded})",
                    hostname,
                    platformConfig?.EnabledModuleIds?.Count ?? 0,
                    domainContext.IsPlatformConfigurationLoaded);
                return;
            }

            // Try to resolve as a regular domain
            var resolvedDomain = await domainService.ResolveDomainAsync(hostname);
            // Tenant lookup runs only after platform matching, so a tenant registered with the
            // platform hostname is never reached.
            if (resolvedDomain != null)
            {
                domainContext.CurrentDomain = resolvedDomain;
                domainContext.IsPlatformAdminMode = false;
                // Apply module filtering based on the resolved domain
                domainContext.EnabledModuleIds = resolvedDomain.EnabledModuleIds;
                _logger.LogDebug(
                    "Resolved tenant domain {Hostname} -> {DomainId} with {ModuleCount} modules",
                    hostname,
                    resolvedDomain.Id,
                    resolvedDomain.EnabledModuleIds.Count);
                return;
            }
            // Reached only when the host matches neither the platform nor any tenant.
            DomainFallbackBehavior fallbackBehavior = GetFallbackBehavior();

            switch (fallbackBehavior)
            {
                case DomainFallbackBehavior.RedirectToPrimary:
                    // Redirect to the primary platform domain
                    await HandleRedirectToPrimaryAsync(context, domainService);
                    // Returns without resetting the context; the outer InvokeAsync sees the
                    // answered response and calls no further middleware.
                    return; // Don't continue processing

                case DomainFallbackBehavior.UseDefault:
                    // Use the default domain
                    domainContext.CurrentDomain = await domainService.GetDefaultDomainAsync();
                    // Keep IsPlatformAdminMode = false, use normal navigation
                    domainContext.IsPlatformAdminMode = false;
                    break;

                case DomainFallbackBehavior.PlatformAdmin:
                    // Show platform admin interface
                    domainContext.CurrentDomain = null;
                    domainContext.IsPlatformAdminMode = true;
                    
                    // Load platform configuration for "add domain" flow
                    var adminPlatformConfig = await domainService.GetPlatformConfigurationAsync();
                    if (adminPlatformConfig != null)
                    {
                        domainContext.EnabledModuleIds = adminPlatformConfig.EnabledModuleIds;
                        domainContext.IsPlatformConfigurationLoaded = true;
                    }
                    
                    _logger.LogInformation(
                        "Entering Platform Admin mode for unmatched hostname: {Hostname} with {ModuleCount} enabled modules (config loaded: {ConfigLoaded})",
                        hostname,
                        adminPlatformConfig?.EnabledModuleIds?.Count ?? 0,
                        domainContext.IsPlatformConfigurationLoaded);
                    break;

                case DomainFallbackBehavior.HoldingPage:
                    // Set flag to show holding page instead of platform admin
                    domainContext.CurrentDomain = null;
                    domainContext.IsPlatformAdminMode = false;
                    domainContext.ShowHoldingPage = true;
                    _logger.LogDebug("Showing holding page for unknown domain: {Hostname}", hostname);
                    break;

                case DomainFallbackBehavior.ShowError:
                // Unparsed or unknown behaviours end here: no domain is set and only a warning is
                // logged, leaving later components to render the error.
                default:
                    _logger.LogWarning("Unknown domain: {Hostname}", hostname);
                    domainContext.IsPlatformAdminMode = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve domain for hostname: {Hostname}", hostname);
        }
    }
    
    /// <summary>
    /// Gets the configured fallback behavior for unknown domains.
    /// </summary>
    private DomainFallbackBehavior GetFallbackBehavior()
    {
        // An absent or unparseable setting means ShowError, the most restrictive option.
        var behaviorString = _configuration["MelnoLia:Domains:FallbackBehavior"] ?? "ShowError";
        return Enum.TryParse<DomainFallbackBehavior>(behaviorString, true, out var behavior) 
            ? behavior 
            : DomainFallbackBehavior.ShowError;
    }
    
    
    /// <summary>
    /// Handles redirecting to the primary platform domain.
    /// </summary>
    private async Task HandleRedirectToPrimaryAsync(HttpContext context, IDomainService domainService)
    {
        var primaryDomain = await domainService.GetDefaultDomainAsync();
        // "*" is skipped because a wildcard hostname cannot form a redirect URL.
        if (primaryDomain != null && !string.IsNullOrEmpty(primaryDomain.Hostname) && primaryDomain.Hostname != "*")
        {
            // Build redirect URL with scheme and path
            var redirectUrl = $"{context.Request.Scheme}://{primaryDomain.Hostname}{context.Request.Path}{context.Request.QueryString}";
            context.Response.Redirect(redirectUrl, permanent: false); // Temporary redirect
        }
        else
        {
            // No valid primary domain, respond with not found
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            await context.Response.WriteAsync("Domain not found");
        }
    }
}

/// <summary>
/// Extension methods for registering domain resolution middleware.
/// </summary>
public static class DomainResolutionMiddlewareExtensions
{
    /// <summary>
    /// Adds domain resolution middleware to the application pipeline.
    /// </summary>
    public static IApplicationBuilder UseDomainResolution(this IApplicationBuilder app)
    {
        return app.UseMiddleware<DomainResolutionMiddleware>();
    }
}
