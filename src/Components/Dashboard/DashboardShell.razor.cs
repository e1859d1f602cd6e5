/*
 * Renders a per-user dashboard of module widgets with a toolbar for entering edit mode, adding,
 * removing and resetting widgets. On initialisation it collects enabled widgets from the module
 * registry, keeps those whose roles match the current user, loads the saved layout and merges the
 * two into an ordered active list. After the first render it probes the browser for GridStack. It
 * then either hands the grid to the MelnoLiaDashboard script, or draws a plain CSS Grid from the
 * saved spans. Every add, remove, reset, drag report from the script and exit from edit mode
 * writes the whole layout back to the store, keyed by user ID.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Components.Dashboard;

/// <summary>
/// Container component that manages widget grid layout and edit mode.
/// Uses GridStack.js via JS interop for drag/resize,
/// with CSS Grid fallback when GridStack is not available.
/// </summary>
public class DashboardShell : ComponentBase, IAsyncDisposable
{
    /// <summary>The authenticated user's ID.</summary>
    [Parameter]
    public string UserId { get; set; } = null!;

    /// <summary>Optional layout identifier for multi-dashboard support.</summary>
    [Parameter]
    public string LayoutId { get; set; } = "default";

    #region CascadingValue

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    #endregion

    #region Injected Services

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    [Inject]
    private IDashboardLayoutStore LayoutStore { get; set; } = null!;

    [Inject]
    private ModuleRegistry ModuleRegistry { get; set; } = null!;

    #endregion

    #region State

    /// <summary>Unique DOM ID for GridStack container.</summary>
    private readonly string _gridId = $"ss-grid-{Guid.NewGuid():N}";

    /// <summary>Tracks whether the container is in edit mode.</summary>
    public bool IsEditing { get; set; }

    /// <summary>All widgets available to this user (after role filtering).</summary>
    private List<ModuleWidget> _allAvailableWidgets = new();

    /// <summary>Currently rendered widgets (subset of available, in layout order).</summary>
    private List<ModuleWidget> _activeWidgets = new();

    /// <summary>The persisted grid layout.</summary>
    private DashboardLayout _layout = new();

    /// <summary>Whether the dashboard is still loading.</summary>
    private bool _isLoading = true;

    /// <summary>Whether GridStack.js is available (falls back to CSS Grid if not).</summary>
    private bool _gridStackAvailable;

    /// <summary>DotNetObjectReference for JS callbacks.</summary>
    private DotNetObjectReference<DashboardShell>? _dotNetRef;

    /// <summary>Whether initial GridStack setup has completed.</summary>
    private bool _initialized;

    /// <summary>Whether the catalog picker dialog is visible.</summary>
    private bool _showPicker;

    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The edit class switches grid styling while editing; outside edit mode the class list
        // simply ends in a trailing space.
        builder.AddAttribute(1, "class", "ss-dashboard-shell " + (IsEditing ? "ss-dashboard-editing" : ""));

        // Toolbar
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ss-dashboard-toolbar");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ss-dashboard-toolbar-left");
        builder.OpenComponent<RadzenIcon>(6);
        builder.AddComponentParameter(7, "Icon", "dashboard");
        builder.AddComponentParameter(8, "Style", "color: var(--rz-primary);");
        builder.CloseComponent();
        builder.AddMarkupContent(9, " ");
        builder.OpenComponent<RadzenText>(10);
        builder.AddComponentParameter(11, "TextStyle", TextStyle.H5);
        builder.AddComponentParameter(12, "Style", "margin: 0; font-weight: 600;");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(14, "Dashboard")));
        builder.CloseComponent();
        // The badge shows the number of widgets in the active list and is left out entirely when
        // that list is empty.
        if (_activeWidgets.Count > 0)
        {
            builder.OpenComponent<RadzenBadge>(15);
            builder.AddComponentParameter(16, "Text", _activeWidgets.Count.ToString());
            builder.AddComponentParameter(17, "BadgeStyle", BadgeStyle.Info);
            builder.AddComponentParameter(18, "Shade", Shade.Lighter);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(19, " ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "ss-dashboard-toolbar-right");
        if (IsEditing)
        {
            builder.OpenComponent<RadzenButton>(22);
            builder.AddComponentParameter(23, "Icon", "add");
            builder.AddComponentParameter(24, "Text", "Add Widget");
            builder.AddComponentParameter(25, "ButtonStyle", ButtonStyle.Secondary);
            builder.AddComponentParameter(26, "Size", ButtonSize.Small);
            builder.AddComponentParameter(27, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowWidgetPicker));
            builder.CloseComponent();
            builder.AddMarkupContent(28, " ");
            builder.OpenComponent<RadzenButton>(29);
            builder.AddComponentParameter(30, "Icon", "restart_alt");
            builder.AddComponentParameter(31, "Text", "Reset");
            builder.AddComponentParameter(32, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(33, "Size", ButtonSize.Small);
            builder.AddComponentParameter(34, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetLayout));
            builder.CloseComponent();
            builder.AddMarkupContent(35, " ");
            builder.OpenComponent<RadzenButton>(36);
            builder.AddComponentParameter(37, "Icon", "done");
            builder.AddComponentParameter(38, "Text", "Done");
            builder.AddComponentParameter(39, "ButtonStyle", ButtonStyle.Primary);
            builder.AddComponentParameter(40, "Size", ButtonSize.Small);
            builder.AddComponentParameter(41, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEditMode));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<RadzenButton>(42);
            builder.AddComponentParameter(43, "Icon", "edit");
            builder.AddComponentParameter(44, "Text", "Customise");
            builder.AddComponentParameter(45, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(46, "Size", ButtonSize.Small);
            builder.AddComponentParameter(47, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEditMode));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Widget picker
        if (_showPicker)
        {
            builder.OpenComponent<DashboardWidgetPicker>(48);
            // The picker is handed only widgets that are available but not active, regrouped on
            // every render while it is open, so a widget added or removed elsewhere shows up here
            // at once.
            builder.AddComponentParameter(49, "WidgetsByCategory", GetInactiveWidgetsByCategory());
            builder.AddComponentParameter(50, "OnWidgetSelected", EventCallback.Factory.Create<ModuleWidget>(this, AddWidgetFromPicker));
            builder.AddComponentParameter(51, "OnClose", EventCallback.Factory.Create(this, () =>
            {
                // Closing the picker only hides it; nothing is saved or changed in the layout.
                _showPicker = false;
                StateHasChanged();
            }));
            builder.CloseComponent();
        }

        // The branches are checked in order: the empty message needs loading to be finished, the
        // spinner covers the whole load, and only then does GridStack detection pick the grid. For
        // example, mid-load the active list is still empty but _isLoading is true, so the spinner
        // shows rather than the empty message.
        if (_activeWidgets.Count == 0 && !_isLoading)
        {
            // Empty state
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "ss-dashboard-empty");
            builder.OpenComponent<RadzenIcon>(54);
            builder.AddComponentParameter(55, "Icon", "widgets");
            builder.AddComponentParameter(56, "Style", "font-size: 3rem;");
            builder.CloseComponent();
            builder.AddMarkupContent(57, " ");
            builder.OpenComponent<RadzenText>(58);
            builder.AddComponentParameter(59, "TextStyle", TextStyle.H6);
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(content => content.AddContent(61, "No widgets active")));
            builder.CloseComponent();
            builder.AddMarkupContent(62, " ");
            builder.OpenComponent<RadzenText>(63);
            builder.AddComponentParameter(64, "TextStyle", TextStyle.Body2);
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(content => content.AddContent(66, "Click \"Customise\" to add widgets to your dashboard.")));
            builder.CloseComponent();
            builder.AddMarkupContent(67, " ");
            builder.OpenComponent<RadzenButton>(68);
            builder.AddComponentParameter(69, "Icon", "add");
            builder.AddComponentParameter(70, "Text", "Add Widgets");
            builder.AddComponentParameter(71, "ButtonStyle", ButtonStyle.Primary);
            builder.AddComponentParameter(72, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowWidgetPicker));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_isLoading)
        {
            // Loading state
            builder.OpenComponent<RadzenStack>(73);
            builder.AddComponentParameter(74, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(75, "Gap", "1rem");
            builder.AddComponentParameter(76, "Style", "padding: 3rem;");
            builder.AddAttribute(77, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenProgressBarCircular>(78);
                stack.AddComponentParameter(79, "ShowValue", false);
                stack.AddComponentParameter(80, "Mode", ProgressBarMode.Indeterminate);
                stack.CloseComponent();
                stack.AddMarkupContent(81, " ");
                stack.OpenComponent<RadzenText>(82);
                stack.AddComponentParameter(83, "TextStyle", TextStyle.Body2);
                stack.AddAttribute(84, "ChildContent", (RenderFragment)(content => content.AddContent(85, "Loading dashboard...")));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_gridStackAvailable)
        {
            // GridStack-managed grid
            builder.OpenElement(86, "div");
            // The grid's element ID is the per-instance _gridId, which every MelnoLiaDashboard
            // call uses to find this grid, so two shells on one page do not collide.
            builder.AddAttribute(87, "id", _gridId);
            builder.AddAttribute(88, "class", "grid-stack");
            foreach (var widget in _activeWidgets)
            {
                var placement = GetPlacement(widget.Id);
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "grid-stack-item");
                builder.AddAttribute(91, "gs-id", widget.Id);
                // GridStack reads these gs-* attributes when it initialises: position and size
                // come from the saved placement, while the min/max limits come from the widget
                // definition and bound what the user can resize to.
                builder.AddAttribute(92, "gs-x", placement.X);
                builder.AddAttribute(93, "gs-y", placement.Y);
                builder.AddAttribute(94, "gs-w", placement.Width);
                builder.AddAttribute(95, "gs-h", placement.Height);
                builder.AddAttribute(96, "gs-min-w", widget.GridMinColumnSpan);
                builder.AddAttribute(97, "gs-min-h", widget.GridMinRowSpan);
                builder.AddAttribute(98, "gs-max-w", widget.GridMaxColumnSpan);
                builder.AddAttribute(99, "gs-max-h", widget.GridMaxRowSpan);
                // Keying by widget ID lets the diff match each item to its widget across renders,
                // so removing or reordering one widget does not reuse another widget's DOM node
                // that GridStack is tracking.
                builder.SetKey(widget.Id);

                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "grid-stack-item-content");
                if (IsEditing)
                {
                    builder.OpenComponent<RadzenButton>(102);
                    builder.AddComponentParameter(103, "Icon", "close");
                    builder.AddComponentParameter(104, "ButtonStyle", ButtonStyle.Danger);
                    builder.AddComponentParameter(105, "Size", ButtonSize.ExtraSmall);
                    builder.AddComponentParameter(106, "Variant", Variant.Text);
                    builder.AddComponentParameter(107, "Class", "ss-widget-remove-btn");
                    // Each pass of the foreach gets its own widget variable, so each close button
                    // removes the widget it sits on.
                    builder.AddComponentParameter(108, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveWidget(widget.Id)));
                    builder.CloseComponent();
                }
                builder.OpenComponent<ModuleWidgetHost>(109);
                builder.AddComponentParameter(110, "Widget", widget);
                builder.AddComponentParameter(111, "GridManaged", true);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            // CSS Grid fallback
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "ss-dashboard-fallback-grid");
            foreach (var widget in _activeWidgets)
            {
                var placement = GetPlacement(widget.Id);
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "ss-fallback-widget");
                // The fallback uses only the spans and ignores X and Y, so widgets flow in
                // active-list order; a placement of width 4, height 2 yields "grid-column: span 4;
                // grid-row: span 2;".
                builder.AddAttribute(116, "style", $"grid-column: span {placement.Width}; grid-row: span {placement.Height};");
                builder.SetKey(widget.Id);
                builder.OpenComponent<ModuleWidgetHost>(117);
                builder.AddComponentParameter(118, "Widget", widget);
                builder.AddComponentParameter(119, "GridManaged", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Runs once before the first full render; _isLoading stays true throughout, so the spinner
    /// shows until the merge at the end completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Resolve user ID from auth state if not provided
        if (string.IsNullOrEmpty(UserId) && AuthenticationStateTask != null)
        {
            var authState = await AuthenticationStateTask;
            // A signed-in identity with no name, or no identity, falls back to "anonymous" as the
            // storage key.
            UserId = authState.User.Identity?.Name ?? "anonymous";
        }
        // Only null is replaced here; an empty UserId with no authentication cascade stays empty
        // and is passed to the store as is.
        UserId ??= "anonymous";

        // Load widgets from all enabled modules with role filtering
        _allAvailableWidgets = ModuleRegistry.GetAllWidgets()
            .Where(w => w.Enabled)
            .ToList();

        // RequiredRoles is a comma-separated list and the user needs any one of the roles; "Admin,
        // Manager" splits and trims to Admin and Manager, while a null or empty value leaves the
        // widget visible to everyone.
        if (AuthenticationStateTask != null)
        {
            var authState = await AuthenticationStateTask;
            _allAvailableWidgets = _allAvailableWidgets
                .Where(w => string.IsNullOrEmpty(w.RequiredRoles)
                    || w.RequiredRoles.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(r => r.Trim())
                        .Any(role => authState.User.IsInRole(role)))
                .ToList();
        }

        // Load layout
        _layout = await LayoutStore.LoadLayoutAsync(UserId, LayoutId)
            ?? new DashboardLayout { LayoutId = LayoutId };

        // Merge: add any available widgets not yet in user's layout
        MergeLayout();
        // Cleared only after the merge, so the render that follows this method already has the
        // final active list and takes the empty, GridStack or fallback branch.
        _isLoading = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // GridStack detection needs JS interop, which is only usable after the first render.
        if (firstRender)
        {
            // Check if GridStack JS is available
            try
            {
                // The probe runs a JS expression through eval and reads back a bool; any interop
                // failure is treated as GridStack being absent.
                _gridStackAvailable = await JSRuntime.InvokeAsync<bool>(
                    "eval", "typeof GridStack !== 'undefined'");
            }
            catch
            {
                _gridStackAvailable = false;
            }

            if (!_gridStackAvailable || _activeWidgets.Count == 0)
            {
                // Re-renders so the CSS fallback grid replaces the markup drawn while detection
                // was pending. This also happens when GridStack is present but no widgets are
                // active yet, e.g. while the layout is still loading.
                StateHasChanged();
            }
        }

        // GridStack has to find the grid-stack-item divs already in the DOM. StateHasChanged
        // queues a render with the grid markup, and the 50 ms delay gives it time to apply
        // before init. Removing the delay can make init run against a container that has not
        // been rendered. This runs at the first render with active widgets, which can come after
        // the first render when the layout loads late; the _initialized flag stops a second init.
        if (_gridStackAvailable && !_initialized && _activeWidgets.Count > 0)
        {
            // The flag is set before the awaits below, because the queued render calls
            // OnAfterRenderAsync again and would otherwise start a second init while this one is
            // still pending.
            _initialized = true;
            // Wait for DOM to render widget divs
            StateHasChanged();
            await Task.Delay(50);
            await InitializeGridStack();
        }
    }

    #endregion

    #region GridStack Integration

    /// <summary>Initialize GridStack.js on the container.</summary>
    private async Task InitializeGridStack()
    {
        try
        {
            // The reference lets the script call back into OnLayoutChanged on this instance; it
            // must stay alive until the grid is destroyed, which is why reset and dispose release
            // it.
            _dotNetRef = DotNetObjectReference.Create(this);
            // GridStack receives 12 columns, cell height 80 and margin 8; @float is needed because
            // float is a C# keyword, and false makes GridStack pack items upward instead of
            // leaving gaps.
            await JSRuntime.InvokeVoidAsync("MelnoLiaDashboard.init",
                _dotNetRef, _gridId, new
                {
                    column = 12,
                    cellHeight = 80,
                    margin = 8,
                    animate = true,
                    minRow = 1,
                    @float = false
                });
        }
        catch (Exception ex)
        {
            // On failure the shell switches to the CSS fallback and re-renders, so the user still
            // sees the widgets without drag and resize.
            Console.WriteLine($"[DashboardShell] GridStack init failed: {ex.Message}");
            _gridStackAvailable = false;
            StateHasChanged();
        }
    }

    #endregion

    #region Layout Helpers

    /// <summary>Merge persisted layout with current available widgets.</summary>
    private void MergeLayout()
    {
        // placedIds is captured before stale placements are removed, but the removed ones are
        // never available, so the check below only ever adds widgets missing from the saved
        // layout.
        var availableIds = new HashSet<string>(_allAvailableWidgets.Select(w => w.Id));
        var placedIds = new HashSet<string>(_layout.Widgets.Select(p => p.WidgetId));

        // Remove placements for widgets that no longer exist
        _layout.Widgets.RemoveAll(p => !availableIds.Contains(p.WidgetId));

        // Add placements for new widgets
        foreach (var widget in _allAvailableWidgets)
        {
            if (!placedIds.Contains(widget.Id))
            {
                // New widgets are appended after the saved ones with the widget's default spans; X
                // and Y keep the placement model's defaults.
                _layout.Widgets.Add(new DashboardWidgetPlacement
                {
                    WidgetId = widget.Id,
                    Width = widget.GridColumnSpan,
                    Height = widget.GridRowSpan
                });
            }
        }

        // Build active widget list from layout placements
        _activeWidgets = _layout.Widgets
            .Select(p => _allAvailableWidgets.FirstOrDefault(w => w.Id == p.WidgetId))
            .Where(w => w != null)
            .Cast<ModuleWidget>()
            .ToList();
    }

    /// <summary>Get placement data for a widget.</summary>
    private DashboardWidgetPlacement GetPlacement(string widgetId)
    {
        // The 4 by 2 fallback is returned without being added to the layout, so it affects only
        // rendering and is never saved.
        return _layout.Widgets.FirstOrDefault(p => p.WidgetId == widgetId)
            ?? new DashboardWidgetPlacement { WidgetId = widgetId, Width = 4, Height = 2 };
    }

    #endregion

    #region Edit Mode

    /// <summary>Toggle edit mode with auto-save on exit.</summary>
    private async Task ToggleEditMode()
    {
        // The flag flips before the script call, so the re-render after this handler shows the
        // matching toolbar and remove buttons.
        IsEditing = !IsEditing;

        if (_gridStackAvailable)
        {
            try
            {
                // Script errors are swallowed so the mode change and the save on exit still
                // happen.
                await JSRuntime.InvokeVoidAsync("MelnoLiaDashboard.setEditMode", _gridId, IsEditing);
            }
            catch { }
        }

        // Leaving edit mode saves the layout; entering it does not.
        if (!IsEditing)
            await SaveLayout();
    }

    #endregion

    #region Widget Add/Remove

    /// <summary>Show the widget picker dialog.</summary>
    private void ShowWidgetPicker()
    {
        _showPicker = true;
        StateHasChanged();
    }

    /// <summary>Add a widget from the picker.</summary>
    private async Task AddWidgetFromPicker(ModuleWidget widget)
    {
        // A widget that is already active is ignored, so a double selection cannot create a second
        // placement.
        if (_activeWidgets.Any(w => w.Id == widget.Id)) return;

        _activeWidgets.Add(widget);
        _layout.Widgets.Add(new DashboardWidgetPlacement
        {
            WidgetId = widget.Id,
            Width = widget.GridColumnSpan,
            Height = widget.GridRowSpan
        });

        if (_gridStackAvailable)
        {
            try
            {
                // The script is asked to place the item at 0,0 with the widget's spans and limits;
                // positions chosen in the browser reach _layout only if OnLayoutChanged reports
                // them.
                await JSRuntime.InvokeVoidAsync("MelnoLiaDashboard.addWidget",
                    _gridId, widget.Id,
                    0, 0, widget.GridColumnSpan, widget.GridRowSpan,
                    widget.GridMinColumnSpan, widget.GridMinRowSpan,
                    widget.GridMaxColumnSpan, widget.GridMaxRowSpan);
            }
            catch { }
        }

        // The save comes before the picker is hidden, so a slow store keeps the picker open until
        // the write finishes or fails.
        await SaveLayout();
        _showPicker = false;
        StateHasChanged();
    }

    /// <summary>Remove a widget from the dashboard.</summary>
    private async Task RemoveWidget(string widgetId)
    {
        // Removing the widget from both the active list and the placements makes it inactive
        // again, so it reappears in the picker.
        _activeWidgets.RemoveAll(w => w.Id == widgetId);
        _layout.Widgets.RemoveAll(p => p.WidgetId == widgetId);

        if (_gridStackAvailable)
        {
            try
            {
                // This call removes the item from GridStack's own model; the re-render alone only
                // removes the markup.
                await JSRuntime.InvokeVoidAsync("MelnoLiaDashboard.removeWidget", _gridId, widgetId);
            }
            catch { }
        }

        await SaveLayout();
        StateHasChanged();
    }

    /// <summary>Reset layout to defaults.</summary>
    private async Task ResetLayout()
    {
        // Reset discards all saved positions and places every available widget at its default
        // spans, in registry order.
        _layout = new DashboardLayout { LayoutId = LayoutId };
        foreach (var w in _allAvailableWidgets)
        {
            _layout.Widgets.Add(new DashboardWidgetPlacement
            {
                WidgetId = w.Id,
                Width = w.GridColumnSpan,
                Height = w.GridRowSpan
            });
        }

        // A copy is taken so that later adds and removes on the active list do not change the
        // available list.
        _activeWidgets = new List<ModuleWidget>(_allAvailableWidgets);
        await SaveLayout();

        if (_gridStackAvailable)
        {
            // Destroy and recreate grid with new layout
            try { await JSRuntime.InvokeVoidAsync("MelnoLiaDashboard.destroy", _gridId); }
            catch { }

            // A new DotNetObjectReference is made inside InitializeGridStack on each reset, so the
            // previous one is released here.
            _dotNetRef?.Dispose();
            // Marking the grid initialised stops OnAfterRenderAsync from starting its own init
            // alongside the one below.
            _initialized = true;
            StateHasChanged();
            // As on first init, the delay lets the re-rendered item divs reach the DOM before
            // GridStack scans the container.
            await Task.Delay(50);
            await InitializeGridStack();
        }

        // This final render also covers the fallback path, where no GridStack work happens.
        StateHasChanged();
    }

    #endregion

    #region JS Callbacks

    /// <summary>Called by JS when GridStack layout changes (drag/resize).</summary>
    [JSInvokable]
    public async Task OnLayoutChanged(List<DashboardWidgetPlacement> updatedPlacements)
    {
        foreach (var updated in updatedPlacements)
        {
            var existing = _layout.Widgets.FirstOrDefault(p => p.WidgetId == updated.WidgetId);
            if (existing != null)
            {
                existing.X = updated.X;
                existing.Y = updated.Y;
                existing.Width = updated.Width;
                existing.Height = updated.Height;
            }
        }

        // Each change report triggers a full layout save, so a single drag costs one store write.
        await SaveLayout();
    }

    #endregion

    #region Save / Widget Picker Helpers

    /// <summary>Save current layout to the layout store.</summary>
    private async Task SaveLayout()
    {
        try
        {
            // Store errors are logged and swallowed, so the in-memory layout stays as the user
            // left it even if it was not saved.
            await LayoutStore.SaveLayoutAsync(UserId ?? "anonymous", _layout);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DashboardShell] Failed to save layout: {ex.Message}");
        }
    }

    /// <summary>Get widgets not currently active (for the picker).</summary>
    public IEnumerable<ModuleWidget> GetInactiveWidgets()
    {
        var activeIds = new HashSet<string>(_activeWidgets.Select(w => w.Id));
        // The result is lazy: the active-ID set is fixed at call time, but the available list is
        // only read when the caller enumerates it.
        return _allAvailableWidgets.Where(w => !activeIds.Contains(w.Id));
    }

    /// <summary>Get inactive widgets grouped by category.</summary>
    public IEnumerable<IGrouping<string, ModuleWidget>> GetInactiveWidgetsByCategory()
    {
        return GetInactiveWidgets()
            .GroupBy(w => w.Category ?? "Other");
    }

    #endregion

    #region IAsyncDisposable

    public async ValueTask DisposeAsync()
    {
        // Destroy is attempted only if GridStack was detected, or still counted as available;
        // script errors during teardown are ignored so the reference below is always released.
        if (_gridStackAvailable)
        {
            try { await JSRuntime.InvokeVoidAsync("MelnoLiaDashboard.destroy", _gridId); }
            catch { }
        }

        _dotNetRef?.Dispose();
    }

    #endregion
}
