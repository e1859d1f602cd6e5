// STAND-IN for the portal's sign-in service, which is not part of this project. A plain form signs
// the visitor in with the cookie scheme under the user name and roles typed in; no password is
// checked; the cookie is the host's MelnoLiaAuth. Compiled into the host (host/MelnoLia.AMS.Host.csproj) and named in the README.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace MelnoLia.AMS.Host;

public static class SignInStandIn
{
    public static IEndpointRouteBuilder MapSignInStandIn(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/auth/login", (string? returnUrl) => Results.Content($"""
            <!DOCTYPE html><html><body><h1>Sign in (stand-in)</h1>
            <form method="post" action="/auth/login">
              <input type="hidden" name="returnUrl" value="{HtmlEncoder.Default.Encode(returnUrl ?? "/")}" />
              <label>User <input name="user" /></label>
              <label>Roles (comma-separated) <input name="roles" /></label>
              <button type="submit">Sign in</button>
            </form></body></html>
            """, "text/html"));

        endpoints.MapPost("/auth/login", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var user = form["user"].ToString();
            if (string.IsNullOrWhiteSpace(user))
                return Results.Redirect("/auth/login");
            var claims = new List<Claim> { new(ClaimTypes.Name, user), new(ClaimTypes.NameIdentifier, user) };
            claims.AddRange(form["roles"].ToString()
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(role => new Claim(ClaimTypes.Role, role)));
            await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
                new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
            var returnUrl = form["returnUrl"].ToString();
            return Results.LocalRedirect(returnUrl.StartsWith('/') ? returnUrl : "/");
        }).DisableAntiforgery();

        endpoints.MapGet("/auth/logout", async (HttpContext context) =>
        {
            await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Redirect("/");
        });
        return endpoints;
    }
}
