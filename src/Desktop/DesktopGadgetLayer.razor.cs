/*
 * Draws the desktop's gadgets as absolutely positioned frames, each with a drag bar, collapse and
 * remove buttons and, when expanded, the module widget it names. The host owns the Gadgets list
 * and its objects, and they are changed in place: a drop updates X and Y, collapse flips
 * Collapsed, and remove deletes the entry. Each change ends by raising OnChanged so the host can
 * save and re-render. Dragging starts on pointer down in the bar, sends the frame captured during
 * render to ssDesktop.beginDrag, and returns through a handle bound to that gadget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen.Blazor;
using MelnoLia.AMS.Components;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Desktop;

public class DesktopGadgetLayer : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private ModuleRegistry Registry { get; set; } = null!;

    [Parameter] public List<DesktopGadget> Gadgets { get; set; } = new();
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Holds the rendered frame element of each gadget, keyed by gadget Id and filled by the
    /// reference capture in BuildRenderTree. A drag can only start for an Id that has been rendered
    /// at least once.
    /// </summary>
    private readonly Dictionary<string, ElementReference> _frames = new();
    private readonly Dictionary<string, GadgetDragHandle> _handles = new();

    /// <summary>Resolves a gadget's widget id to its registered widget.</summary>
    private ModuleWidget? LookupWidget(string widgetId)
        => Registry.GetAllWidgets().FirstOrDefault(w => w.Id == widgetId);

    private async Task BeginDragAsync(DesktopGadget g)
    {
        // Without a captured frame there is nothing for JavaScript to move, so the pointer down is
        // ignored.
        if (!_frames.TryGetValue(g.Id, out var frame)) return;
        // Each drag gets a fresh handle on the gadget now shown under this Id, since the host may
        // have handed over new gadget objects, and wraps it in a fresh DotNetObjectReference.
        var handle = new GadgetDragHandle(g, MoveGadgetAsync);
        _handles[g.Id] = handle;
        await JS.InvokeVoidAsync("ssDesktop.beginDrag", frame, DotNetObjectReference.Create(handle));
    }

    private async Task MoveGadgetAsync(DesktopGadget g, double x, double y)
    {
        g.X = x;
        g.Y = y;
        await OnChanged.InvokeAsync();
    }

    private async Task RemoveAsync(DesktopGadget g)
    {
        // This changes the same list instance the host passed in, so the host's list loses the
        // entry directly. List.Remove deletes only the first matching entry.
        Gadgets.Remove(g);
        await OnChanged.InvokeAsync();
    }

    private async Task ToggleAsync(DesktopGadget g)
    {
        g.Collapsed = !g.Collapsed;
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Collapsed gadgets keep their position and width but size their height to content. For X =
    /// 40, Y = 60, W = 300 and H = 200 this yields left:40px;top:60px;width:300px;height:200px, or
    /// height:auto once collapsed.
    /// </summary>
    private static string FrameStyle(DesktopGadget g)
    {
        var inv = CultureInfo.InvariantCulture;
        var height = g.Collapsed ? "auto" : $"{g.H.ToString(inv)}px";
        return $"position:absolute;left:{g.X.ToString(inv)}px;top:{g.Y.ToString(inv)}px;" +
               $"width:{g.W.ToString(inv)}px;height:{height}";
    }

    public void Dispose() { }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ss-gadget-layer");

        foreach (var g in Gadgets)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "ss-gadget " + (g.Collapsed ? "collapsed" : ""));
            __builder.AddAttribute(4, "style", FrameStyle(g));
            // Keying by Id keeps each frame, its captured reference and its widget host attached
            // to the same gadget when others are removed or reordered. Without it they would be
            // reused by position.
            __builder.SetKey(g.Id);
            __builder.AddElementReferenceCapture(5, value => _frames[g.Id] = value);

            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "ss-gadget-bar");
            __builder.AddAttribute(8, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, new Func<Task>(() => BeginDragAsync(g))));

            __builder.OpenElement(9, "button");
            __builder.AddAttribute(10, "class", "ss-gadget-collapse");
            __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => ToggleAsync(g))));
            __builder.AddAttribute(12, "title", "Collapse");
            __builder.OpenComponent<RadzenIcon>(13);
            __builder.AddComponentParameter(14, "Icon", g.Collapsed ? "expand_more" : "expand_less");
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.AddMarkupContent(15, "\n                ");

            __builder.OpenElement(16, "button");
            __builder.AddAttribute(17, "class", "ss-gadget-remove");
            __builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => RemoveAsync(g))));
            __builder.AddAttribute(19, "title", "Remove gadget");
            __builder.OpenComponent<RadzenIcon>(20);
            __builder.AddComponentParameter(21, "Icon", "close");
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.CloseElement();

            // A collapsed gadget drops its body, so the widget host is removed from the render
            // tree rather than just hidden.
            if (!g.Collapsed)
            {
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "ss-gadget-body");
                __builder.OpenComponent<ModuleWidgetHost>(24);
                // LookupWidget scans every registered widget on each render and passes null when
                // no widget has this Id.
                __builder.AddComponentParameter(25, "Widget", LookupWidget(g.WidgetId));
                __builder.AddComponentParameter(26, "GridManaged", true);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>Per-gadget drag endpoint: JS calls back with the position where the gadget was dropped.</summary>
    public sealed class GadgetDragHandle
    {
        private readonly DesktopGadget _gadget;
        private readonly Func<DesktopGadget, double, double, Task> _onMoved;

        public GadgetDragHandle(DesktopGadget gadget, Func<DesktopGadget, double, double, Task> onMoved)
        {
            _gadget = gadget;
            _onMoved = onMoved;
        }

        [JSInvokable]
        public Task OnDragEnd(double x, double y) => _onMoved(_gadget, x, y);
    }
}
