namespace MelnoLia.AMS.Middleware;

/// <summary>
/// Behavior when domain is not directly configured
/// </summary>
public enum DomainFallbackBehavior
{
    /// <summary>Show error page</summary>
    ShowError,
    /// <summary>Redirect to primary domain</summary>
    RedirectToPrimary,
    /// <summary>Use default domain</summary>
    UseDefault,
    /// <summary>Platform administration login</summary>
    PlatformAdmin,
    /// <summary>Holding page</summary>
    HoldingPage
}
