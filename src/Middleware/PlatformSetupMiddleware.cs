using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Middleware;

/// <summary>
/// Middleware for handling platform setup mode when no platform hostname is configured.
/// Redirects all requests to the setup page unless they're for static assets or the setup page itself.
/// </summary>
public class PlatformSetupMiddleware
{
    private readonly RequestDelegate _next;

    public PlatformSetupMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var domainContext = context.RequestServices.GetService<DomainContext>();
        
        // GetService rather than GetRequiredService: if DomainContext is not registered, setup
        // handling is skipped instead of throwing.
        if (domainContext?.ShowPlatformSetup == true)
        {
            // DomainResolutionMiddleware must already have run, since only it sets
            // ShowPlatformSetup; otherwise this check never fires.
            var path = context.Request.Path.Value ?? "/";
            
            // Always allow access to:
            // - Setup page
            // - Static assets (css, js, images, fonts)
            // - API endpoints needed by Blazor
            if (!path.StartsWith("/admin/setup", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWith("/_content", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWith("/css", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWith("/js", StringComparison.OrdinalIgnoreCase) &&
                !HasStaticFileExtension(path))
            {
                // Redirect to setup page
                context.Response.Redirect("/admin/setup");
                return;
            }
        }

        await _next(context);
    }
    
    /// <summary>
    /// Checks if the path has a static file extension that should be served directly.
    /// </summary>
    private static bool HasStaticFileExtension(string path)
    {
        // ".json" is included, so any JSON-suffixed path bypasses the setup redirect.
        var staticExtensions = new[] { ".js", ".css", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".woff", ".woff2", ".ttf", ".eot", ".map", ".json" };
        return staticExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Extension methods for registering platform setup middleware.
/// </summary>
public static class PlatformSetupMiddlewareExtensions
{
    /// <summary>
    /// Adds platform setup middleware to the pipeline.
    /// Should be added after domain resolution middleware.
    /// </summary>
    public static IApplicationBuilder UsePlatformSetup(this IApplicationBuilder app)
    {
        return app.UseMiddleware<PlatformSetupMiddleware>();
    }
}
