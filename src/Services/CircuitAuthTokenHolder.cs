namespace MelnoLia.AMS.Services;

/// <summary>
/// Scoped holder for auth tokens captured during login.
/// This ensures tokens are available for the Blazor circuit's HttpClient.
/// </summary>
public class CircuitAuthTokenHolder
{
    /// <summary>
    /// The captured access token from login.
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// The captured refresh token from login.
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// The authentication cookie value from login.
    /// </summary>
    public string? AuthCookie { get; set; }

    /// <summary>
    /// The captured cookie name (instance-specific).
    /// </summary>
    public string? AuthCookieName { get; set; }

    /// <summary>
    /// The user ID from the token.
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// The username from the token.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// The roles from the token.
    /// </summary>
    public string? Roles { get; set; }
}
