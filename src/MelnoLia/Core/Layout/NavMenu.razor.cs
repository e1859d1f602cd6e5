/*
 * Renders the side navigation menu as a hand-built Blazor render tree: a top bar with a brand link
 * and toggle button, a Home link, then one link per module endpoint that is marked visible in the
 * menu. Endpoint lists come from the injected module provider on every render, filtered by type
 * and sorted. The component subscribes to module registry events in OnInitialized and re-renders
 * when modules are registered, unregistered or change state. Dispose removes those same handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoLia.AMS.Extensions;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.Core.Layout
{
    public class NavMenu : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a valueless attribute to every element and markup fragment below, and repeated
        /// on the style element in MenuStyles, so both places must change together.
        /// </summary>
        private const string CssScope = "b-czl1zbx51b";

        /// <summary>
        /// Emitted as raw markup at the very end of the render tree; nav-section-header styles the
        /// Modules and Management headings.
        /// </summary>
        private const string MenuStyles = @"<style b-czl1zbx51b>
    .nav-section-header {
        margin-top: 0.75rem;
        margin-bottom: 0.5rem;
        padding-top: 0.75rem;
        font-size: 0.7rem;
        font-weight: 700;
        text-transform: uppercase;
        color: rgba(255, 255, 255, 0.5);
        letter-spacing: 0.5px;
        border-top: 1px solid rgba(255, 255, 255, 0.1);
    }

    .nav-section-header i {
        font-size: 0.85rem;
        margin-right: 0.3rem;
    }

    .nav-item .bi {
        margin-right: 0.5rem;
        font-size: 0.9rem;
    }

    .nav-link {
        border-radius: 4px;
        margin: 2px 0;
        transition: all 0.2s ease;
    }

    .nav-link:hover {
        background-color: rgba(255, 255, 255, 0.1);
    }

    .nav-link.active {
        background-color: rgba(255, 255, 255, 0.15);
        border-left: 3px solid #667eea;
        padding-left: calc(0.75rem - 3px);
    }
</style>";

        /// <summary>
        /// Starts true, so the list carries the collapse class on first render until the toggle
        /// flips it.
        /// </summary>
        private bool collapseNavMenu = true;

        [Inject]
        private ModuleRegistry ModuleRegistry { get; set; } = default!;

        [Inject]
        private IModuleProvider ModuleProvider { get; set; } = default!;

        string? NavMenuCssClass => collapseNavMenu ? "collapse" : null;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
            builder.AddAttribute(2, CssScope);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container-fluid");
            builder.AddAttribute(5, CssScope);
            builder.AddMarkupContent(6, $"<a class=\"navbar-brand\" href {CssScope}><strong {CssScope}>MelnoLia</strong> <span class=\"text-muted\" {CssScope}>Demo</span></a>\r\n        ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "d-flex align-items-center gap-3");
            builder.AddAttribute(9, CssScope);
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "title", "Navigation menu");
            builder.AddAttribute(12, "class", "navbar-toggler");
            // The toggle button only flips collapseNavMenu; the re-render that follows the event
            // applies the new class.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.AddAttribute(14, CssScope);
            builder.AddMarkupContent(15, $"<span class=\"navbar-toggler-icon\" {CssScope}></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n\r\n");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", NavMenuCssClass + " nav-scrollable");
            // Clicks anywhere in the list also toggle, so choosing a link from an expanded menu
            // collapses it again.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.AddAttribute(20, CssScope);
            builder.OpenElement(21, "nav");
            builder.AddAttribute(22, "class", "nav flex-column");
            builder.AddAttribute(23, CssScope);

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "nav-item px-3");
            builder.AddAttribute(26, CssScope);
            builder.OpenComponent<NavLink>(27);
            builder.AddComponentParameter(28, "class", "nav-link");
            // An empty href with NavLinkMatch.All marks Home active only on the exact base URL,
            // not on every page under it.
            builder.AddComponentParameter(29, "href", "");
            builder.AddComponentParameter(30, "Match", NavLinkMatch.All);
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(32, $"<span class=\"bi bi-house-door-fill\" {CssScope}></span> Home\r\n            ")));
            builder.CloseComponent();
            builder.CloseElement();

            // ToList runs the query once, so Any and the rendering loop share the same snapshot.
            var publicEndpoints = GetModuleEndpoints(EndPointType.Public).ToList();
            if (publicEndpoints.Any())
            {
                builder.AddMarkupContent(33, $"<div class=\"nav-section-header px-3 mt-3\" {CssScope}><i class=\"bi bi-puzzle\" {CssScope}></i> Modules\r\n                </div>");
                RenderEndpointLinks(builder, publicEndpoints, "dot");
            }

            var managementEndpoints = GetModuleEndpoints(EndPointType.Management).ToList();
            if (managementEndpoints.Any())
            {
                // The Management heading is written only when no public endpoints were rendered;
                // otherwise management links follow straight after the public ones.
                if (!publicEndpoints.Any())
                {
                    builder.AddMarkupContent(46, $"<div class=\"nav-section-header px-3 mt-3\" {CssScope}><i class=\"bi bi-gear\" {CssScope}></i> Management\r\n                    </div>");
                }
                RenderEndpointLinks(builder, managementEndpoints, "gear");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\r\n\r\n\r\n");
            builder.AddMarkupContent(60, MenuStyles);
        }

        /// <summary>
        /// Writes one nav-item div with a NavLink per endpoint; each iteration reuses sequence
        /// numbers 34 to 45, and both callers share that range.
        /// </summary>
        private static void RenderEndpointLinks(RenderTreeBuilder builder, IEnumerable<ModuleEndPoint> endpoints, string defaultIcon)
        {
            foreach (var endpoint in endpoints)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "nav-item px-3");
                builder.AddAttribute(36, CssScope);
                builder.OpenComponent<NavLink>(37);
                builder.AddComponentParameter(38, "class", "nav-link");
                // The leading slash is trimmed, so a Path of "/orders" becomes the relative href
                // "orders".
                builder.AddComponentParameter(39, "href", endpoint.Path.TrimStart('/'));
                builder.AddAttribute(40, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(41, "span");
                    // A null Icon falls back to the caller's default: "bi bi-dot" for public
                    // endpoints and "bi bi-gear" for management ones.
                    content.AddAttribute(42, "class", "bi bi-" + (endpoint.Icon ?? defaultIcon));
                    content.AddAttribute(43, CssScope);
                    content.CloseElement();
                    content.AddContent(44, " ");
                    content.AddContent(45, endpoint.Text);
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        protected override void OnInitialized()
        {
            // All three registry events share one handler, since every change can alter the
            // endpoint lists read during rendering.
            ModuleRegistry.ModuleRegistered += OnModuleChanged;
            ModuleRegistry.ModuleUnregistered += OnModuleChanged;
            ModuleRegistry.ModuleStateChanged += OnModuleChanged;
        }

        private void OnModuleChanged(object? sender, ModuleEventArgs e)
        {
            // Registry events may be raised outside the renderer's context, so StateHasChanged is
            // marshalled through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }

        private void ToggleNavMenu()
        {
            collapseNavMenu = !collapseNavMenu;
        }

        /// <summary>
        /// Keeps endpoints of the given type with VisibleInMenu set, ordered by Order and then by
        /// Text; Order 0 "Z", Order 1 "B" and Order 1 "A" come out as Z, A, B.
        /// </summary>
        private IEnumerable<ModuleEndPoint> GetModuleEndpoints(EndPointType type)
        {
            try
            {
                return ModuleProvider.GetEndPoints()
                    .Where(ep => ep.Type == type && ep.VisibleInMenu)
                    .OrderBy(ep => ep.Order)
                    .ThenBy(ep => ep.Text);
            }
            catch
            {
                // An exception thrown by GetEndPoints yields an empty list, so that section is
                // skipped and the Home link still renders.
                return Array.Empty<ModuleEndPoint>();
            }
        }

        public void Dispose()
        {
            // Detaches the handlers added in OnInitialized so the registry stops calling into this
            // component after disposal.
            ModuleRegistry.ModuleRegistered -= OnModuleChanged;
            ModuleRegistry.ModuleUnregistered -= OnModuleChanged;
            ModuleRegistry.ModuleStateChanged -= OnModuleChanged;
        }
    }
}
