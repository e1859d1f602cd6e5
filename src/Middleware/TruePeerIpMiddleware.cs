namespace MelnoLia.AMS.Middleware;

/// <summary>
/// Middleware that captures the TRUE transport-layer peer IP address.
/// This must run BEFORE UseForwardedHeaders() to capture the direct connection IP
/// before any X-Forwarded-* headers are processed and resolved.
///
/// The captured IP is stored in HttpContext.Items["MelnoLia.TruePeerIp"] for use
/// by DomainResolutionMiddleware when deciding whether to trust forwarded headers.
/// </summary>
public sealed class TruePeerIpMiddleware
{
    /// <summary>
    /// These Items keys are shared with later middleware, so renaming them breaks the readers.
    /// </summary>
    public const string TruePeerIpKey = "MelnoLia.TruePeerIp";
    public const string HasForwardingHeadersKey = "MelnoLia.HasForwardingHeaders";
    private readonly RequestDelegate _next;

    public TruePeerIpMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // Capture the TRUE peer IP from the transport connection BEFORE any
        // ForwardedHeadersMiddleware processing occurs.
        // The actual TCP peer address cannot be spoofed, unlike X-Forwarded-For headers.
        context.Items[TruePeerIpKey] = context.Connection.RemoteIpAddress;

        // Check if forwarding headers are present
        var headers = context.Request.Headers;
        // This only records that the headers are present and does not validate them. The standard
        // Forwarded header is checked alongside the X-Forwarded-* headers.
        var hasForwardingHeaders = headers.ContainsKey("X-Forwarded-For")
            || headers.ContainsKey("X-Forwarded-Host")
            || headers.ContainsKey("X-Forwarded-Proto")
            || headers.ContainsKey("Forwarded");
        context.Items[HasForwardingHeadersKey] = hasForwardingHeaders;

        return _next(context);
    }
}

/// <summary>
/// Extension methods for adding TruePeerIpMiddleware to the pipeline.
/// </summary>
public static class TruePeerIpMiddlewareExtensions
{
    public static IApplicationBuilder UseTruePeerIpCapture(this IApplicationBuilder app)
    {
        // This must be registered before UseForwardedHeaders, because that middleware overwrites
        // RemoteIpAddress with the forwarded value.
        return app.UseMiddleware<TruePeerIpMiddleware>();
    }
}
