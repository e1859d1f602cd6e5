/*
 * Routes the application to pages found in its own assembly and in the assemblies that modules
 * supply. All routing is wrapped in cascading authentication state. A matched route renders
 * through AuthorizeRouteView. A signed-in user who lacks permission sees an access-denied panel,
 * while a signed-out user is sent to the login path with the current URL as the return address.
 * The list of extra assemblies is rebuilt on initialization and whenever the module registry or
 * the assembly provider raises a change event. Each rebuild is followed by a re-render, so pages
 * from modules added at run time become routable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MelnoLia.AMS.Services;
using MelnoLia.Core.Layout;
using System.Reflection;
namespace MelnoLia.AMS.Components
{
    public class ModuleRouter : ComponentBase, IDisposable
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        // Cascading the authentication state here provides the AuthStateTask parameter that
        // components inside the routed pages can receive.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.CascadingAuthenticationState>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(2);
            __builder2.AddComponentParameter(3, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Assembly>(AppAssembly));
            // A new array is passed on each render, so the Router gets a snapshot that a later
            // Clear in RefreshAssemblies cannot alter.
            __builder2.AddComponentParameter(4, "AdditionalAssemblies", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IEnumerable<Assembly>>(_additionalAssemblies.ToArray()));
            __builder2.AddAttribute(5, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder3) => {
                __builder3.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(6);
                __builder3.AddComponentParameter(7, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder3.AddComponentParameter(8, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(DefaultLayout));
                // A failed authorization is split on sign-in status. Signed-in users get a static
                // denial panel, and anonymous users are redirected so they can sign in.
                __builder3.AddAttribute(9, "NotAuthorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder4) => {
                    if (context.User.Identity?.IsAuthenticated ?? false)
                    {
                        __builder4.AddMarkupContent(10, "<div class=\"container mt-5\"><div class=\"alert alert-danger\"><h4>Access Denied</h4>\r\n                            <p>You don\'t have permission to access this page.</p>\r\n                            <a href=\"/\" class=\"btn btn-primary\">Go Home</a></div></div>");
                    }
                    else
                    {
                        // ReturnUrl carries the path and query of the current page, and LoginPath
                        // lets the host change the login route from "/auth/login".
                        __builder4.OpenComponent<MelnoLia.AMS.Components.RedirectToLogin>(11);
                        __builder4.AddComponentParameter(12, "ReturnUrl", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetCurrentPath()));
                        __builder4.AddComponentParameter(13, "LoginPath", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(LoginPath));
                        __builder4.CloseComponent();
                    }
                }));
                // This panel is shown while the authorization check is still pending.
                __builder3.AddAttribute(14, "Authorizing", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddMarkupContent(15, "<div class=\"container mt-5 text-center\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>\r\n                    <p class=\"mt-3\">Checking authorization...</p></div>");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(16, "\r\n        ");
                // After each navigation, focus moves to the page's first h1 element.
                __builder3.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(17);
                __builder3.AddComponentParameter(18, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder3.AddComponentParameter(19, "Selector", "h1");
                __builder3.CloseComponent();
            }));
            // An unmatched URL renders the not-found message inside DefaultLayout and sets the
            // page title.
            __builder2.AddAttribute(20, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(21);
                __builder3.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddContent(23, "Not found");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(24, "\r\n        ");
                __builder3.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(25);
                __builder3.AddComponentParameter(26, "Layout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(DefaultLayout));
                __builder3.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddMarkupContent(28, "<div class=\"container-fluid p-4\"><div class=\"alert alert-warning\"><h4 class=\"alert-heading\">Page Not Found</h4>\r\n                    <p>Sorry, there\'s nothing at this address.</p>\r\n                    <hr>\r\n                    <p class=\"mb-0\"><a href=\"/\">Go to home page</a></p></div></div>");
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        }
        [Parameter]
    public Assembly AppAssembly { get; set; } = default!;

    [Parameter]
    public Type DefaultLayout { get; set; } = typeof(MainLayout);

    /// <summary>
    /// This is read only inside RefreshAssemblies. A new value set after initialization takes
    /// effect at the next module or assembly change event.
    /// </summary>
    [Parameter]
    public IEnumerable<Assembly>? AdditionalAssemblies { get; set; }

    [Parameter]
    public string LoginPath { get; set; } = "/auth/login";

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ModuleRegistry ModuleRegistry { get; set; } = default!;

    [Inject]
    private ModuleAssemblyProvider AssemblyProvider { get; set; } = default!;

    /// <summary>
    /// This holds the merged list that the Router reads. It is cleared and refilled in place by
    /// RefreshAssemblies.
    /// </summary>
    private List<Assembly> _additionalAssemblies = new();

    /// <summary>
    /// The list is filled before the first render, so module pages can be routed from the start.
    /// </summary>
    protected override void OnInitialized()
    {
        RefreshAssemblies();

        // Subscribe to changes
        ModuleRegistry.ModuleRegistered += OnModulesChanged;
        ModuleRegistry.ModuleUnregistered += OnModulesChanged;
        AssemblyProvider.AssembliesChanged += OnAssembliesChanged;
    }

    private string GetCurrentPath()
    {
        var uri = new Uri(NavigationManager.Uri);
        return uri.PathAndQuery;
    }

    private void OnModulesChanged(object? sender, ModuleEventArgs e)
    {
        // Events may come from a non-render thread, so the list is rebuilt and the re-render done
        // through InvokeAsync, where no render reads the list meanwhile.
        InvokeAsync(() => { RefreshAssemblies(); StateHasChanged(); });
    }

    /// <summary>
    /// This does the same as OnModulesChanged, but for changes that the assembly provider
    /// announces.
    /// </summary>
    private void OnAssembliesChanged(object? sender, EventArgs e)
    {
        InvokeAsync(() => { RefreshAssemblies(); StateHasChanged(); });
    }

    /// <summary>
    /// Externally supplied assemblies come first and provider assemblies follow. An assembly that
    /// appears in both sources, or twice in one source, is added only once.
    /// </summary>
    private void RefreshAssemblies()
    {
        _additionalAssemblies.Clear();

        // Add externally provided assemblies
        if (AdditionalAssemblies != null)
        {
            foreach (var assembly in AdditionalAssemblies)
            {
                if (!_additionalAssemblies.Contains(assembly))
                {
                    _additionalAssemblies.Add(assembly);
                }
            }
        }

        // Add module assemblies from the provider
        var moduleAssemblies = AssemblyProvider.GetModuleAssemblies();
        // Assemblies from the provider that are already in the list, such as ones also passed
        // through AdditionalAssemblies, are skipped.
        foreach (var assembly in moduleAssemblies)
        {
            if (!_additionalAssemblies.Contains(assembly))
            {
                _additionalAssemblies.Add(assembly);
            }
        }
    }

    /// <summary>
    /// This removes the three handlers added in OnInitialized, so later events do not re-render
    /// this component once it has been disposed.
    /// </summary>
    public void Dispose()
    {
        ModuleRegistry.ModuleRegistered -= OnModulesChanged;
        ModuleRegistry.ModuleUnregistered -= OnModulesChanged;
        AssemblyProvider.AssembliesChanged -= OnAssembliesChanged;
    }
    }
}
