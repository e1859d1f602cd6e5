using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MelnoLia.AMS.Components;

/// <summary>
/// Redirects the browser to the login endpoint when the user is unauthenticated.
/// Used as the "NotAuthorized" RenderFragment in AMS's Router so guest visitors who
/// land on a protected page get redirected to the login page instead of
/// seeing a "Not authorized" stub.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Parameter] public string? ReturnUrl { get; set; }

    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    [Parameter] public string LoginPath { get; set; } = "/auth/login";

    protected override void BuildRenderTree(RenderTreeBuilder __builder) { }

    protected override void OnInitialized()
    {
        // OnInitialized (not OnAfterRender) so we navigate in the same render tick —
        // keeps the Router from rendering anything observable between the unauth state
        // and the navigation.
        var current = System.Uri.EscapeDataString(ReturnUrl ?? "/");
        var target = $"{LoginPath}?returnUrl={current}";
        // forceLoad: true so the browser does a real page load. The login page is
        // server-rendered and sits outside AMS's Router; SPA-style navigation to it
        // would not load it properly. A full reload requests the login path fresh
        // and gets the full server-rendered login UI.
        NavigationManager.NavigateTo(target, forceLoad: true);
    }
}
