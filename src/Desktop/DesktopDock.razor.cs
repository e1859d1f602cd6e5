/*
 * Renders the dock bar in one of two modes. When there is no item source, or it reports no active
 * app, the dock shows the Items list, and a click raises OnLaunch with that item's key. Otherwise
 * it lists the sections of the active app, and a click asks the item source to select that
 * section.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen.Blazor;

namespace MelnoLia.AMS.Desktop;

public class DesktopDock : ComponentBase
{
    [Parameter] public IDesktopItemSource? ItemSource { get; set; }

    [Parameter]
    public EventCallback<string> OnLaunch { get; set; }

    [Parameter]
    public IReadOnlyList<DesktopLaunchable> Items { get; set; } = Array.Empty<DesktopLaunchable>();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ss-dock");
        // The null-conditional makes a missing ItemSource count as no active app. That is what
        // lets the else branch use ItemSource! without its own null check.
        if (ItemSource?.ActiveAppKey == null)
        {
            foreach (var item in Items)
            {
                // The two branches use separate sequence ranges, 2–10 and 11–19. Switching between
                // launcher items and section buttons therefore replaces the buttons instead of
                // patching one kind into the other.
                __builder.OpenElement(2, "button");
                __builder.AddAttribute(3, "class", "ss-dock-item");
                // The lambda captures this iteration's item, so each button launches the key it
                // was rendered for.
                __builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnLaunch.InvokeAsync(item.ItemKey))));
                __builder.AddAttribute(5, "title", item.Title);
                __builder.OpenComponent<RadzenIcon>(6);
                __builder.AddComponentParameter(7, "Icon", item.Icon);
                __builder.CloseComponent();
                __builder.OpenElement(8, "span");
                __builder.AddAttribute(9, "class", "ss-dock-label");
                __builder.AddContent(10, item.Title);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else
        {
            foreach (var section in ItemSource!.GetActiveAppSections())
            {
                __builder.OpenElement(11, "button");
                __builder.AddAttribute(12, "class", "ss-dock-item section");
                __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => ItemSource!.SelectSectionAsync(section.Key))));
                __builder.AddAttribute(14, "title", section.Title);
                __builder.OpenComponent<RadzenIcon>(15);
                __builder.AddComponentParameter(16, "Icon", section.Icon);
                __builder.CloseComponent();
                __builder.OpenElement(17, "span");
                __builder.AddAttribute(18, "class", "ss-dock-label");
                __builder.AddContent(19, section.Title);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    }
}
