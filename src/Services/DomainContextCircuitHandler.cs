/*
 * Runs once when a Blazor Server circuit opens and, while the opening HTTP request is still
 * reachable through IHttpContextAccessor, copies request-bound state into services resolved from
 * the handler's provider. It first fills a CircuitAuthTokenHolder, when one is registered, with
 * saved tokens, the auth cookie and the user's id, name and roles. It then copies each
 * DomainContext property that an earlier request step left in HttpContext.Items. Failures after
 * the base call are logged and swallowed, so the circuit still opens.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Circuit handler that copies DomainContext from HttpContext.Items to regular DI scope.
/// This is necessary because Blazor Server uses SignalR circuits where HttpContext is only
/// available during the initial connection, not during SignalR events.
/// The domain is stored in HttpContext.Items during the initial request, but we need
/// to copy it to a scoped service for use during the circuit's lifetime.
/// </summary>
public class DomainContextCircuitHandler : CircuitHandler
{
    /// <summary>
    /// Both target services are resolved from this provider, so the instances it hands out are the
    /// ones that receive the copied values.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<DomainContextCircuitHandler> _logger;

    public DomainContextCircuitHandler(
        IServiceProvider serviceProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<DomainContextCircuitHandler> logger)
    {
        _serviceProvider = serviceProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public override async Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        await base.OnCircuitOpenedAsync(circuit, cancellationToken);
        _logger.LogInformation("Circuit opened: {CircuitId}", circuit.Id);

        try
        {
            var httpContext = _httpContextAccessor.HttpContext;
            // With no HttpContext there is nothing to copy from, and the token holder and
            // DomainContext keep whatever values they already had.
            if (httpContext == null)
            {
                _logger.LogWarning("No HttpContext available during circuit open for {CircuitId}", circuit.Id);
                return;
            }

            _logger.LogInformation("HttpContext available, Host: {Host}", httpContext.Request.Host);

            // Capture auth tokens and user info from HttpContext
            var tokenHolder = _serviceProvider.GetService<CircuitAuthTokenHolder>();
            // GetService returns null when the holder type isn't registered, which skips all token
            // and user capture while the DomainContext copy below still runs.
            if (tokenHolder != null)
            {
                // Capture JWT tokens
                tokenHolder.AccessToken = await httpContext.GetTokenAsync("access_token");
                // A token not saved with the authentication ticket comes back null, and tokens are
                // read whether or not the user is authenticated.
                tokenHolder.RefreshToken = await httpContext.GetTokenAsync("refresh_token");

                // Capture the auth cookie
                if (httpContext.Request.Cookies.TryGetValue("MelnoLiaAuth", out var authCookie))
                {
                    // The name is a fixed literal and must match the cookie actually issued, or
                    // the holder's cookie fields stay unset.
                    tokenHolder.AuthCookieName = "MelnoLiaAuth";
                    tokenHolder.AuthCookie = authCookie;
                    _logger.LogDebug("Captured auth cookie for circuit: {CookieName}", "MelnoLiaAuth");
                }

                // Capture user info
                if (httpContext.User?.Identity?.IsAuthenticated == true)
                {
                    // Prefers the NameIdentifier claim and falls back to "sub"; with neither
                    // claim, UserId is null.
                    tokenHolder.UserId = httpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                                        ?? httpContext.User.FindFirst("sub")?.Value;
                    tokenHolder.Username = httpContext.User.Identity?.Name;
                    // Role claims of both the long and the short "role" type are merged,
                    // deduplicated and joined: Admin (long) plus Admin and Editor (short) give
                    // "Admin,Editor", and no roles give an empty string.
                    tokenHolder.Roles = string.Join(",", httpContext.User.FindAll(System.Security.Claims.ClaimTypes.Role)
                                                                          .Concat(httpContext.User.FindAll("role"))
                                                                          .Select(c => c.Value)
                                                                          .Distinct());
                    _logger.LogDebug("Captured user info for circuit: UserId={UserId}, Username={Username}, Roles={Roles}",
                        tokenHolder.UserId, tokenHolder.Username, tokenHolder.Roles);
                }

                _logger.LogDebug("Captured auth tokens for circuit: HasAccessToken={HasToken}, HasAuthCookie={HasCookie}, HasUserInfo={HasUser}",
                    !string.IsNullOrEmpty(tokenHolder.AccessToken),
                    !string.IsNullOrEmpty(tokenHolder.AuthCookie),
                    !string.IsNullOrEmpty(tokenHolder.UserId));
            }

            // Try to get DomainContext from HttpContext.Items
            // This was set during the initial request
            if (httpContext.Items.TryGetValue("DomainContext", out var domainObj)
                && domainObj is DomainContext resolvedContext)
            {
                // Copy to the regular scoped DomainContext that Blazor components will inject
                var circuitContext = _serviceProvider.GetRequiredService<DomainContext>();
                // Properties are assigned one by one, so a property added to DomainContext reaches
                // the circuit only once it is also assigned here.
                circuitContext.CurrentDomain = resolvedContext.CurrentDomain;
                circuitContext.Hostname = resolvedContext.Hostname;
                circuitContext.IsMultiDomainMode = resolvedContext.IsMultiDomainMode;
                circuitContext.IsPlatformAdminMode = resolvedContext.IsPlatformAdminMode;
                circuitContext.IsPlatformConfigurationLoaded = resolvedContext.IsPlatformConfigurationLoaded;
                circuitContext.ShowPlatformSetup = resolvedContext.ShowPlatformSetup;
                circuitContext.CurrentApp = resolvedContext.CurrentApp;
                circuitContext.ShowHoldingPage = resolvedContext.ShowHoldingPage;
                circuitContext.DefaultConnectionString = resolvedContext.DefaultConnectionString;
                circuitContext.DefaultDatabaseProvider = resolvedContext.DefaultDatabaseProvider;
                circuitContext.EnabledModuleIds = resolvedContext.EnabledModuleIds;
                circuitContext.DatabaseStatus = resolvedContext.DatabaseStatus;

                _logger.LogDebug(
                    "Copied DomainContext to circuit: Hostname={Hostname}, IsPlatformAdminMode={IsPlatformAdminMode}, ShowHoldingPage={ShowHoldingPage}, DomainId={DomainId}",
                    circuitContext.Hostname,
                    circuitContext.IsPlatformAdminMode,
                    circuitContext.ShowHoldingPage,
                    circuitContext.DomainId);
            }
            else
            {
                // Reached when the key is absent or holds something other than a DomainContext;
                // the circuit's DomainContext then keeps its default state.
                _logger.LogDebug("No DomainContext found in HttpContext.Items");
            }
        }
        catch (Exception ex)
        {
            // Any exception, including GetRequiredService throwing when DomainContext isn't
            // registered, is logged and not rethrown, and values copied before the failure stay in
            // place.
            _logger.LogError(ex, "Error copying DomainContext to circuit");
        }
    }
}
