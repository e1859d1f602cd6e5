/*
 * Builds the admin side menu from the module endpoints that the domain-aware registry reports.
 * Rendering reads the cached sign-in state in _isAuthenticated, _userRoles and _isAdmin.
 * UpdateAuthState fills these on initialization, on each parameter set and whenever the
 * authentication provider reports a change. Visible management endpoints are grouped by module
 * name and ordered by a fixed rank. A group with one endpoint becomes a single link, and a larger
 * group becomes an expandable item. Registry and authentication events trigger a re-render, and
 * Dispose removes those subscriptions.
 */
using Radzen.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using MelnoLia.AMS.Services;
using MelnoLia.AMS.Models;
using System.Security.Claims;
using System.Collections.Generic;
using System.Linq;

namespace MelnoLia.AMS.Components
{
    /// <summary>
    /// Renders a Radzen panel menu whose content depends on the user's roles and the current URL.
    /// </summary>
    public class ModuleMenu : ComponentBase, IDisposable
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        __builder.OpenComponent<Radzen.Blazor.RadzenPanelMenu>(0);
        // The public-site link comes first and is shown to every user. Anyone who is not an admin
        // sees only this item.
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Radzen.Blazor.RadzenPanelMenuItem>(2);
            __builder2.AddComponentParameter(3, "Text", "View Public Site");
            __builder2.AddComponentParameter(4, "Icon", "public");
            __builder2.AddComponentParameter(5, "Path", "/");
            __builder2.CloseComponent();
            // Organized Management section
            if (_isAdmin)
            {
                // The grouping is evaluated lazily here during the render, so it uses the role and
                // sign-in state that was last stored by UpdateAuthState.
                var groupedEndpoints = GetGroupedManagementEndpoints();
                foreach (var group in groupedEndpoints)
                {
                    var moduleDisplayName = GetGroupDisplayName(group.Key);
                    var endpoints = group.ToList();

                    // A group with one endpoint is shown as a plain link. It takes the group's
                    // display name as its text, not the endpoint's Text, and the endpoint's own
                    // icon and path.
                    if (endpoints.Count == 1)
                    {
                        var endpoint = endpoints[0];
                        __builder2.OpenComponent<Radzen.Blazor.RadzenPanelMenuItem>(6);
                        __builder2.AddComponentParameter(7, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(moduleDisplayName));
                        __builder2.AddComponentParameter(8, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(endpoint.Icon));
                        __builder2.AddComponentParameter(9, "Path", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(endpoint.Path));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        // A group with several endpoints becomes a parent item with the group
                        // icon. It starts expanded when the current URL lies under any of its
                        // endpoint paths, and each child uses its own Text.
                        var groupIcon = GetGroupIcon(group.Key);
                        var isGroupActive = IsGroupActive(endpoints);
                        __builder2.OpenComponent<Radzen.Blazor.RadzenPanelMenuItem>(10);
                        __builder2.AddComponentParameter(11, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(moduleDisplayName));
                        __builder2.AddComponentParameter(12, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(groupIcon));
                        __builder2.AddComponentParameter(13, "Expanded", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(isGroupActive));
                        __builder2.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        foreach (var endpoint in endpoints)
                        {
                        __builder3.OpenComponent<Radzen.Blazor.RadzenPanelMenuItem>(15);
                        __builder3.AddComponentParameter(16, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(endpoint.Text));
                        __builder3.AddComponentParameter(17, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(endpoint.Icon));
                        __builder3.AddComponentParameter(18, "Path", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(endpoint.Path));
                        __builder3.CloseComponent();
                        }
                        }));
                        __builder2.CloseComponent();
                    }
                }
            }
        }));
        __builder.CloseComponent();
        }
        /// <summary>
        /// This holds the cascading authentication state. It is null when no cascading provider
        /// sits above this component, and UpdateAuthState then asks the injected provider instead.
        /// </summary>
        [CascadingParameter]
    private Task<AuthenticationState>? AuthStateTask { get; set; }
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;
    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject]
    private IDomainAwareModuleRegistry DomainRegistry { get; set; } = default!;
    [Inject]
    private ModuleRegistry ModuleRegistry { get; set; } = default!;
    private bool _isAuthenticated = false;
    private bool _isAdmin = false;
    /// <summary>
    /// These are the role claim values of the current user. They are replaced, not merged, on each
    /// update and are passed to each endpoint's CanAccess check.
    /// </summary>
    private List<string> _userRoles = new();
    /// <summary>
    /// The authentication state is loaded before the event subscriptions are made, so the first
    /// render already knows whether the user is an admin.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await UpdateAuthState();
        // Subscribe to module changes
        ModuleRegistry.ModuleRegistered += OnModuleChanged;
        ModuleRegistry.ModuleUnregistered += OnModuleChanged;
        ModuleRegistry.ModuleStateChanged += OnModuleChanged;
        AuthStateProvider.AuthenticationStateChanged += OnAuthStateChanged;
    }
    protected override async Task OnParametersSetAsync()
    {
        await UpdateAuthState();
    }
    /// <summary>
    /// The cascading task is preferred over the provider. A user with no identity counts as not
    /// authenticated.
    /// </summary>
    private async Task UpdateAuthState()
    {
        var authState = AuthStateTask != null
        ? await AuthStateTask
        : await AuthStateProvider.GetAuthenticationStateAsync();
        _isAuthenticated = authState.User.Identity?.IsAuthenticated ?? false;

        // Both the standard role claim type and a plain "role" claim are accepted, so roles from
        // either form of token are read.
        _userRoles = authState.User.Claims
        .Where(c => c.Type == ClaimTypes.Role || c.Type == "role")
        .Select(c => c.Value)
        .ToList();
        // Admin status needs an "Admin" or "SuperAdmin" role, compared without case, so "admin" or
        // "SUPERADMIN" also qualify.
        _isAdmin = _userRoles.Any(r => r.Equals("Admin", StringComparison.OrdinalIgnoreCase) ||
        r.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Management endpoints with a null ModuleName are put in an "Other" group. Groups are sorted
    /// by GetGroupOrder, and OrderBy is stable, so groups with equal rank keep the order in which
    /// their first endpoint appeared by Order.
    /// </summary>
    private IEnumerable<IGrouping<string, ModuleEndPoint>> GetGroupedManagementEndpoints()
    {
        return GetVisibleEndpoints()
        .Where(e => e.Type == EndPointType.Management)
        .ToList()
        .GroupBy(e => e.ModuleName ?? "Other")
        .OrderBy(g => GetGroupOrder(g.Key));
    }
    /// <summary>
    /// Menu-visible endpoints other than Hidden and Api are streamed in ascending Order, then
    /// filtered by the checks below. They are applied in sequence, so an earlier check wins.
    /// </summary>
    private IEnumerable<ModuleEndPoint> GetVisibleEndpoints()
    {
        var endpoints = DomainRegistry.GetAllEndPoints()
        .Where(e => e.VisibleInMenu && e.Type != EndPointType.Hidden && e.Type != EndPointType.Api)
        .OrderBy(e => e.Order);
        foreach (var endpoint in endpoints)
        {
            if (endpoint.Type == EndPointType.Development)
            {
                continue;
            }
            // Endpoints meant only for signed-out users are dropped for signed-in users, even if
            // they are also marked Anonymous.
            if (endpoint.LoggedOutOnly && _isAuthenticated)
            {
                continue;
            }
            // Anonymous endpoints pass without any role check and are shown to signed-out users
            // too.
            if (endpoint.Anonymous)
            {
                yield return endpoint;
                continue;
            }
            if (!_isAuthenticated)
            {
                continue;
            }
            // An endpoint with no Roles string is open to any signed-in user. Otherwise the
            // endpoint's CanAccess decides from the stored roles.
            if (string.IsNullOrEmpty(endpoint.Roles) || endpoint.CanAccess(_userRoles))
            {
                yield return endpoint;
            }
        }
    }
    /// <summary>
    /// Known module names map to fixed labels. For any other name, every "Auth ", " Admin" and "
    /// Module" substring is removed, so "Auth Reports Module" becomes "Reports".
    /// </summary>
    private string GetGroupDisplayName(string moduleName)
    {
        return moduleName switch
        {
        "Auth User Management" => "Users",
        "Auth PGP Admin" or "PGP Admin" => "Security",
        "Auth My Account" => "Account",
        "Auth Login" => "Authentication",
        "Auth Registration" => "Registration",
        "Commerce" => "Products",
        "Sales" => "Sales",
        "Marketing" => "Marketing",
        "Engagement" => "Customer Engagement",
        "Procurement" => "Procurement",
        "Configuration" => "Store Config",
        "Content" => "Content",
        "Email" => "Email",
        "Settings" => "Settings",
        _ => moduleName.Replace("Auth ", "").Replace(" Admin", "").Replace(" Module", "").Trim()
        };
    }
    private string GetGroupIcon(string moduleName)
    {
        return moduleName switch
        {
        "Auth User Management" => "people",
        "Auth PGP Admin" or "PGP Admin" => "security",
        "Commerce" => "inventory_2",
        "Sales" => "point_of_sale",
        "Marketing" => "campaign",
        "Engagement" => "loyalty",
        "Procurement" => "local_shipping",
        "Configuration" => "tune",
        "Content" => "article",
        "Email" => "mail",
        "Settings" => "settings",
        _ => "folder"
        };
    }
    /// <summary>
    /// Unlisted modules, including "Other", rank 55, which places them between Content (50) and
    /// Email (60).
    /// </summary>
    private int GetGroupOrder(string moduleName)
    {
        return moduleName switch
        {
        "Commerce" => 10,
        "Sales" => 20,
        "Marketing" => 30,
        "Engagement" => 35,
        "Procurement" => 40,
        "Content" => 50,
        "Email" => 60,
        "Auth User Management" => 70,
        "PGP Admin" or "Auth PGP Admin" => 80,
        "Configuration" => 90,
        "Settings" => 100,
        _ => 55
        };
    }
    private bool IsGroupActive(List<ModuleEndPoint> endpoints)
    {
        // The path, without its query or fragment, is made to start with "/" so it can be compared
        // with endpoint paths. An empty relative path means the site root.
        var currentPath = NavigationManager.ToBaseRelativePath(NavigationManager.Uri).Split('?', '#')[0];
        if (string.IsNullOrEmpty(currentPath)) currentPath = "/";
        else if (!currentPath.StartsWith("/")) currentPath = "/" + currentPath;
        return endpoints.Any(e =>
        currentPath.Equals(e.Path, StringComparison.OrdinalIgnoreCase) ||
        currentPath.StartsWith(e.Path + "/", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// InvokeAsync moves the re-render onto the component's renderer context, because registry
    /// events may come from other threads.
    /// </summary>
    private void OnModuleChanged(object? sender, ModuleEventArgs e)
    {
        InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// The stored roles are refreshed first, so the re-render that follows shows the new user's
    /// menu.
    /// </summary>
    private async void OnAuthStateChanged(Task<AuthenticationState> task)
    {
        await UpdateAuthState();
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Each handler added in OnInitializedAsync is removed here. Without this, the registry and
    /// provider would keep calling StateHasChanged on a component that has been disposed.
    /// </summary>
    public void Dispose()
    {
        ModuleRegistry.ModuleRegistered -= OnModuleChanged;
        ModuleRegistry.ModuleUnregistered -= OnModuleChanged;
        ModuleRegistry.ModuleStateChanged -= OnModuleChanged;
        AuthStateProvider.AuthenticationStateChanged -= OnAuthStateChanged;
    }
    }
}
