/*
 * Renders one desktop icon as a button that launches on click and can be dragged from pointer
 * down. The drag is handed to ssDesktop.beginDrag along with the button element and a reference to
 * this component. The drop position comes back through OnDragEnd to OnMoved. The icon keeps no
 * position of its own, so it moves only when the parent feeds new X and Y values back in.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen.Blazor;

namespace MelnoLia.AMS.Desktop;

public class DesktopIcon : ComponentBase, IDisposable
{
    private ElementReference _element;
    /// <summary>
    /// Created on the first drag and reused for later ones, then released in Dispose so JavaScript
    /// can no longer call into a disposed component.
    /// </summary>
    private DotNetObjectReference<DesktopIcon>? _selfRef;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string Icon { get; set; } = "apps";
    [Parameter] public bool IsShortcut { get; set; }

    /// <summary>Arranged position in CSS pixels; null until the icon has a position.</summary>
    [Parameter] public double? X { get; set; }
    [Parameter] public double? Y { get; set; }

    [Parameter] public EventCallback OnLaunch { get; set; }
    [Parameter] public EventCallback<(double X, double Y)> OnMoved { get; set; }

    private async Task BeginDragAsync()
    {
        _selfRef ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("ssDesktop.beginDrag", _element, _selfRef);
    }

    [JSInvokable]
    public Task OnDragEnd(double x, double y) => OnMoved.InvokeAsync((x, y));

    /// <summary>
    /// Both coordinates must be set for a position to apply. With X = 12.5 and Y null the style is
    /// empty, and the icon falls back to wherever the stylesheet places it.
    /// </summary>
    private string PosStyle() => X.HasValue && Y.HasValue
        ? $"position:absolute;left:{X.Value.ToString(CultureInfo.InvariantCulture)}px;top:{Y.Value.ToString(CultureInfo.InvariantCulture)}px"
        : "";

    public void Dispose()
    {
        _selfRef?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "class", "desktop-icon " + (IsShortcut ? "shortcut" : ""));
        __builder.AddAttribute(2, "style", PosStyle());
        __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLaunch));
        __builder.AddAttribute(4, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, new Func<Task>(BeginDragAsync)));
        __builder.AddAttribute(5, "title", Label);
        __builder.AddElementReferenceCapture(6, value => _element = value);

        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "desktop-icon-tile");
        __builder.OpenComponent<RadzenIcon>(9);
        __builder.AddComponentParameter(10, "Icon", Icon);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.AddMarkupContent(11, "\n    ");

        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "desktop-icon-label");
        __builder.AddContent(14, Label);
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
