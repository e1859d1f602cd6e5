/*
 * Renders the page shell by hand: a sidebar holding the NavMenu, then a main article that wraps
 * the routed Body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MelnoLia.Core.Layout
{
    /// <summary>
    /// Default layout of the module router: the navigation menu beside the page body.
    /// </summary>
    public class MainLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals in source order, so Blazor's diff can match
            // frames between renders; keep each constant per call site.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "sidebar");
            builder.OpenComponent<NavMenu>(4);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(5, "main");
            builder.OpenElement(6, "article");
            builder.AddAttribute(7, "class", "content px-4");
            builder.AddContent(8, Body);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
