/*
 * Renders a desktop context menu as an absolutely positioned list of buttons, or nothing at all
 * when Visible is false. Each button runs its own callback through Invoke, which then raises
 * OnDismiss so the host can hide the menu. The host owns Visible, X and Y, and must re-render with
 * new values to move or close the menu.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen.Blazor;

namespace MelnoLia.AMS.Desktop;

public class DesktopContextMenu : ComponentBase
{
    [Parameter] public bool Visible { get; set; }

    /// <summary>Position of the menu, in CSS pixels.</summary>
    [Parameter] public double X { get; set; }
    [Parameter] public double Y { get; set; }

    [Parameter] public EventCallback OnArrangeIcons { get; set; }
    [Parameter] public EventCallback OnAddShortcut { get; set; }
    [Parameter] public EventCallback OnAddGadget { get; set; }
    [Parameter] public EventCallback OnChangeWallpaper { get; set; }
    [Parameter] public EventCallback OnOpenWidgetsBoard { get; set; }

    /// <summary>Fires once any item has been chosen, so the host can close this menu.</summary>
    [Parameter] public EventCallback OnDismiss { get; set; }

    /// <summary>
    /// Formats with the invariant culture so the decimal point stays a dot in CSS whatever the
    /// user's culture. For X = 12.5 and Y = 40 this gives left:12.5px;top:40px, where a
    /// comma-decimal culture would otherwise write 12,5.
    /// </summary>
    private string PosStyle()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return $"position:absolute;left:{X.ToString(inv)}px;top:{Y.ToString(inv)}px";
    }

    /// <summary>
    /// The item's callback is awaited first, so OnDismiss fires only after that work has finished.
    /// </summary>
    private async Task Invoke(EventCallback action)
    {
        await action.InvokeAsync();
        await OnDismiss.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!Visible) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ss-desktop-ctxmenu");
        __builder.AddAttribute(2, "style", PosStyle());
        // AddItem uses seven sequence numbers, seq through seq + 6, so each item starts seven past
        // the previous one. The item at 3 covers 3–9 and the item at 10 covers 10–16, and so on.
        // That leaves 31 free for the separator after the item at 24.
        AddItem(__builder, 3, "grid_view", "Arrange icons", OnArrangeIcons);
        AddItem(__builder, 10, "add_link", "Add shortcut…", OnAddShortcut);
        AddItem(__builder, 17, "widgets", "Add gadget…", OnAddGadget);
        AddItem(__builder, 24, "wallpaper", "Change wallpaper…", OnChangeWallpaper);
        __builder.AddMarkupContent(31, "<div class=\"ss-ctx-sep\"></div>");
        AddItem(__builder, 32, "dashboard", "Open Widgets board", OnOpenWidgetsBoard);
        __builder.CloseElement();
    }

    private void AddItem(RenderTreeBuilder builder, int seq, string icon, string label, EventCallback action)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "class", "ss-ctx-item");
        builder.AddAttribute(seq + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new System.Func<Task>(() => Invoke(action))));
        builder.OpenComponent<RadzenIcon>(seq + 3);
        builder.AddComponentParameter(seq + 4, "Icon", icon);
        builder.CloseComponent();
        builder.OpenElement(seq + 5, "span");
        builder.AddContent(seq + 6, label);
        builder.CloseElement();
        builder.CloseElement();
    }
}
