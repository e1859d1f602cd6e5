using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Components;

/// <summary>
/// Container component that hosts a module widget with common chrome (header, collapse, refresh).
/// Provides error isolation so a single broken widget doesn't affect the entire page.
/// Implements error circuit-breaker: after consecutive errors, the refresh interval backs off
/// exponentially (capped at 5 minutes) to prevent UI thread starvation.
/// </summary>
public class ModuleWidgetHost : ComponentBase, IDisposable
{
    private System.Threading.Timer? _refreshTimer;
    private ErrorBoundary? _errorBoundary;
    private bool IsLoading { get; set; } = true;
    private bool IsCollapsed { get; set; }
    private bool HasError { get; set; }
    private bool CanRender { get; set; } = true;
    private string? _errorMessage;
    private int _consecutiveErrors;
    private bool _renderErrorLogged;
    private bool _disposed;
    private RenderFragment? WidgetContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "module-widget-host " + Widget?.CssClass);
        __builder.AddAttribute(2, "style", GetWidgetStyle());
        // All three conditions must hold to show the widget. Each failing case gets its own alert
        // below, tested in order: missing, then disabled, then no permission.
        if (Widget != null && Widget.Enabled && CanRender)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "widget-header");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(5, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(ToggleCollapsed)));
            if (!string.IsNullOrEmpty(Widget.Icon))
            {
                __builder.OpenComponent<Radzen.Blazor.RadzenIcon>(6);
                __builder.AddComponentParameter(7, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Widget.Icon));
                __builder.CloseComponent();
            }

            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "widget-title");
            __builder.AddContent(10, Widget.Title);
            __builder.CloseElement();
            if (Widget.RefreshInterval > 0)
            {
                // The refresh click stops here, so it does not also collapse the widget through the header.
                __builder.OpenElement(94, "span");
                global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 95, "onclick", true);
                __builder.OpenComponent<Radzen.Blazor.RadzenButton>(11);
                __builder.AddComponentParameter(12, "Icon", "refresh");
                __builder.AddComponentParameter(13, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonSize.ExtraSmall));
                __builder.AddComponentParameter(14, "Click", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(RefreshWidget))));
                __builder.AddComponentParameter(15, "ButtonStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonStyle.Light));
                __builder.AddComponentParameter(16, "Class", "widget-refresh-btn");
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            __builder.OpenComponent<Radzen.Blazor.RadzenButton>(17);
            __builder.AddComponentParameter(18, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(IsCollapsed ? "expand_more" : "expand_less"));
            __builder.AddComponentParameter(19, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonSize.ExtraSmall));
            __builder.AddComponentParameter(20, "ButtonStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonStyle.Light));
            __builder.AddComponentParameter(21, "Class", "widget-collapse-btn");
            __builder.CloseComponent();
            __builder.CloseElement();
            if (!IsCollapsed)
            {
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "widget-content");
                // Loading takes priority over the error state. The boundary-wrapped content shows
                // only when neither applies.
                if (IsLoading)
                {
                    __builder.OpenComponent<Radzen.Blazor.RadzenProgressBarCircular>(24);
                    __builder.AddComponentParameter(25, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(100.0));
                    __builder.AddComponentParameter(26, "ShowValue", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(false));
                    __builder.AddComponentParameter(27, "Mode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ProgressBarMode.Indeterminate));
                    __builder.CloseComponent();
                }
                else if (HasError)
                {
                    __builder.OpenElement(28, "div");
                    __builder.AddAttribute(29, "class", "widget-error");
                    __builder.OpenElement(30, "div");
                    __builder.AddAttribute(31, "class", "widget-error-icon");
                    __builder.OpenComponent<Radzen.Blazor.RadzenIcon>(32);
                    __builder.AddComponentParameter(33, "Icon", "warning_amber");
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(34, "\r\n                        ");
                    __builder.AddMarkupContent(35, "<div class=\"widget-error-title\">Widget Error</div>");
                    if (!string.IsNullOrEmpty(_errorMessage))
                    {
                        __builder.OpenElement(36, "div");
                        __builder.AddAttribute(37, "class", "widget-error-detail");
                        __builder.AddAttribute(38, "title", _errorMessage);
                        __builder.AddContent(39, _errorMessage);
                        __builder.CloseElement();
                    }

                    __builder.OpenComponent<Radzen.Blazor.RadzenButton>(40);
                    __builder.AddComponentParameter(41, "Text", "Retry");
                    __builder.AddComponentParameter(42, "Icon", "refresh");
                    __builder.AddComponentParameter(43, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonSize.Small));
                    __builder.AddComponentParameter(44, "ButtonStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonStyle.Warning));
                    __builder.AddComponentParameter(45, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.Variant.Outlined));
                    __builder.AddComponentParameter(46, "Click", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(RetryWidget))));
                    __builder.AddComponentParameter(47, "Style", "margin-top: 0.5rem;");
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                else
                {
                    // The ErrorBoundary wraps only the widget's own content. A throw inside it
                    // replaces just this panel, not the page.
                    __builder.OpenComponent<ErrorBoundary>(48);
                    __builder.AddAttribute(49, "ChildContent", (RenderFragment)((__builder2) =>
                    {
                        __builder2.AddContent(50, WidgetContent);
                    }));
                    __builder.AddAttribute(51, "ErrorContent", (RenderFragment<System.Exception>)((ex) => (__builder2) =>
                    {
                        // This runs inside the error fragment's render, so it executes on every
                        // re-render of the error UI. The _renderErrorLogged guard in OnRenderError
                        // keeps each load cycle to one count and one log line.
                        OnRenderError(ex);
                        __builder2.OpenElement(52, "div");
                        __builder2.AddAttribute(53, "class", "widget-error");
                        __builder2.OpenElement(54, "div");
                        __builder2.AddAttribute(55, "class", "widget-error-icon");
                        __builder2.OpenComponent<Radzen.Blazor.RadzenIcon>(56);
                        __builder2.AddComponentParameter(57, "Icon", "warning_amber");
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(58, "\r\n                                ");
                        __builder2.AddMarkupContent(59, "<div class=\"widget-error-title\">Widget Error</div>\r\n                                ");
                        __builder2.OpenElement(60, "div");
                        __builder2.AddAttribute(61, "class", "widget-error-detail");
                        __builder2.AddAttribute(62, "title", ex.Message);
                        __builder2.AddContent(63, ex.Message);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(64, "\r\n                                ");
                        __builder2.OpenComponent<Radzen.Blazor.RadzenButton>(65);
                        __builder2.AddComponentParameter(66, "Text", "Retry");
                        __builder2.AddComponentParameter(67, "Icon", "refresh");
                        __builder2.AddComponentParameter(68, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonSize.Small));
                        __builder2.AddComponentParameter(69, "ButtonStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.ButtonStyle.Warning));
                        __builder2.AddComponentParameter(70, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.Variant.Outlined));
                        __builder2.AddComponentParameter(71, "Click", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(RetryWidget))));
                        __builder2.AddComponentParameter(72, "Style", "margin-top: 0.5rem;");
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    ));
                    __builder.AddComponentReferenceCapture(73, __value => {
_errorBoundary = (ErrorBoundary)__value;
});
                    __builder.CloseComponent();
                }

                __builder.CloseElement();
            }
        }
        else if (Widget == null)
        {
            __builder.OpenComponent<Radzen.Blazor.RadzenAlert>(74);
            __builder.AddComponentParameter(75, "AlertStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.AlertStyle.Warning));
            __builder.AddComponentParameter(76, "ShowIcon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
            __builder.AddComponentParameter(77, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.Variant.Flat));
            __builder.AddAttribute(78, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(79, "\r\n            No widget configured\r\n        ");
            }));
            __builder.CloseComponent();
        }
        else if (!Widget.Enabled)
        {
            __builder.OpenComponent<Radzen.Blazor.RadzenAlert>(80);
            __builder.AddComponentParameter(81, "AlertStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.AlertStyle.Info));
            __builder.AddComponentParameter(82, "ShowIcon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
            __builder.AddComponentParameter(83, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.Variant.Flat));
            __builder.AddAttribute(84, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(85, "\r\n            Widget is disabled\r\n        ");
            }));
            __builder.CloseComponent();
        }
        else if (!CanRender)
        {
            __builder.OpenComponent<Radzen.Blazor.RadzenAlert>(86);
            __builder.AddComponentParameter(87, "AlertStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.AlertStyle.Warning));
            __builder.AddComponentParameter(88, "ShowIcon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
            __builder.AddComponentParameter(89, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Radzen.Variant.Flat));
            __builder.AddAttribute(90, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(91, "\r\n            You don't have permission to view this widget\r\n        ");
            }));
            __builder.CloseComponent();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(92, "\r\n\r\n\r\n");
        __builder.AddMarkupContent(93, "<style>\r\n    .module-widget-host {\r\n        border: 1px solid var(--rz-border-color);\r\n        border-radius: var(--rz-border-radius);\r\n        background: var(--rz-card-background-color);\r\n        overflow: hidden;\r\n        display: flex;\r\n        flex-direction: column;\r\n    }\r\n\r\n    .widget-header {\r\n        display: flex;\r\n        align-items: center;\r\n        padding: 0.5rem 1rem;\r\n        background: var(--rz-header-background-color);\r\n        border-bottom: 1px solid var(--rz-border-color);\r\n        cursor: pointer;\r\n        user-select: none;\r\n    }\r\n\r\n    .widget-title {\r\n        flex: 1;\r\n        margin-left: 0.5rem;\r\n        font-weight: 500;\r\n    }\r\n\r\n    .widget-refresh-btn,\r\n    .widget-collapse-btn {\r\n        margin-left: 0.5rem;\r\n    }\r\n\r\n    .widget-content {\r\n        flex: 1;\r\n        padding: 1rem;\r\n        overflow: auto;\r\n    }\r\n\r\n    .module-widget-host.draggable {\r\n        cursor: move;\r\n    }\r\n\r\n    .module-widget-host.resizable {\r\n        resize: both;\r\n        overflow: auto;\r\n    }\r\n\r\n    .widget-error {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        justify-content: center;\r\n        height: 100%;\r\n        min-height: 80px;\r\n        padding: 1rem;\r\n        border-left: 3px solid var(--rz-warning);\r\n        background: rgba(255, 193, 7, 0.05);\r\n        border-radius: var(--rz-border-radius);\r\n        text-align: center;\r\n    }\r\n\r\n    .widget-error-icon {\r\n        color: var(--rz-warning);\r\n        font-size: 1.5rem;\r\n        margin-bottom: 0.25rem;\r\n    }\r\n\r\n    .widget-error-title {\r\n        font-weight: 600;\r\n        font-size: 0.85rem;\r\n        color: var(--rz-text-color);\r\n        margin-bottom: 0.25rem;\r\n    }\r\n\r\n    .widget-error-detail {\r\n        font-size: 0.75rem;\r\n        color: var(--rz-text-secondary-color);\r\n        max-width: 100%;\r\n        overflow: hidden;\r\n        text-overflow: ellipsis;\r\n        white-space: nowrap;\r\n    }\r\n</style>");
    }

    // Parameters

    [Parameter]
    public ModuleWidget? Widget { get; set; }

    [Parameter]
    public EventCallback<ModuleWidget> OnWidgetClick { get; set; }

    [Parameter]
    public bool StartCollapsed { get; set; }

    /// <summary>
    /// CSS width override for the widget (e.g. "50%", "300px"). When set, overrides Widget.DefaultWidth.
    /// </summary>
    [Parameter]
    public string? WidthOverride { get; set; }

    /// <summary>
    /// CSS height override for the widget (e.g. "300px"). When set, overrides Widget.DefaultHeight.
    /// </summary>
    [Parameter]
    public string? HeightOverride { get; set; }

    /// <summary>
    /// When true, the widget is managed by CSS Grid and its width/height are set by the grid container.
    /// The host then simply fills its grid cell and applies none of its own size styles.
    /// </summary>
    [Parameter]
    public bool GridManaged { get; set; }

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Loads widget content and detects initial permissions.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        IsCollapsed = StartCollapsed;

        await CheckPermissions();
        await LoadWidgetContent();
        // The timer is set up only at initialisation. A later change of Widget or its interval
        // through parameters does not rebuild it, except through backoff or restore.
        SetupAutoRefresh();
    }

    /// <summary>
    /// Responds to parameter changes (e.g. when a new widget is configured after the page loads).
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Permissions are checked again before the content loads because LoadWidgetContent skips
        // work when CanRender is false.
        await CheckPermissions();
        await LoadWidgetContent();
    }

    /// <summary>
    /// Determines whether the current user satisfies the widget's required roles.
    /// </summary>
    private async Task CheckPermissions()
    {
        // No widget, or no roles listed, means the widget is visible to everyone.
        if (Widget == null || string.IsNullOrEmpty(Widget.RequiredRoles))
        {
            CanRender = true;
            return;
        }

        // With no cascaded authentication state, CanRender keeps its previous value. That starts
        // as true, so role checks are skipped in that case.
        if (AuthenticationStateTask != null)
        {
            var authState   = await AuthenticationStateTask;
            var requiredRoles = Widget.RequiredRoles.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                     .Select(r => r.Trim());
            // The user needs any one of the comma-separated roles, not all of them. Empty entries
            // are dropped, but names differing only in spacing still match because each entry is
            // trimmed.
            CanRender = requiredRoles.Any(role => authState.User.IsInRole(role));
        }
    }

    /// <summary>
    /// Materialises the widget's render fragment and handles load errors gracefully.
    /// </summary>
    private async Task LoadWidgetContent()
    {
        // Nothing is loaded while permission is denied. IsLoading is cleared anyway so the spinner
        // never sticks.
        if (Widget == null || !CanRender)
        {
            IsLoading = false;
            return;
        }

        IsLoading = true;
        HasError = false;
        _errorMessage = null;
        // The flag is cleared here so that a render failure after this reload is counted again. It
        // is set once per load cycle, not once per component lifetime.
        var lastRenderFailed = _renderErrorLogged;
        _renderErrorLogged = false;

        try
        {
            WidgetContent = Widget.CreateRenderFragment();

            // Yield control so that WidgetContent is assigned and visible in the render tree
            // before we exit the try-catch. If the widget throws on subsequent renders we own
            // those failures via the per-render ErrorBoundary wrapping WidgetContent.
            await Task.Delay(10);

            // A successful load fully closes the breaker, unless the last load's content failed
            // to render; then only a clean render closes it. The order matters:
            // RestoreNormalRefreshInterval only rebuilds the timer when the count is already zero.
            if (!lastRenderFailed)
            {
                _consecutiveErrors = 0;
                RestoreNormalRefreshInterval();
            }
        }
        catch (Exception ex)
        {
            HasError = true;
            _errorMessage = ex.Message;
            _consecutiveErrors++;
            // Load failures and render failures share one counter, so a mix of both still backs
            // off.
            ApplyBackoff();
            Console.WriteLine($"Error loading widget '{Widget.Title}': {ex.Message}");
        }
        finally
        {
            IsLoading = false;
            // This always requests a render, on success and on failure alike. That is needed when
            // the call comes from the timer path and not from a UI event.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Starts the auto-refresh timer when the widget declares a positive refresh interval.
    /// </summary>
    private void SetupAutoRefresh()
    {
        // Any existing timer, normal or backed off, is dropped first. That makes this method safe
        // to call again on restore. A disposed host gets no new timer.
        _refreshTimer?.Dispose();

        if (Widget != null && Widget.RefreshInterval > 0 && CanRender && !_disposed)
        {
            // The timer callback runs on a thread-pool thread. InvokeAsync moves the refresh onto
            // the component's dispatcher so that state changes and StateHasChanged stay on the
            // renderer's context.
            _refreshTimer = new System.Threading.Timer(async _ =>
            {
                await InvokeAsync(async () => { await RefreshWidget(); });
            }, null,
            TimeSpan.FromSeconds(Widget.RefreshInterval),
            TimeSpan.FromSeconds(Widget.RefreshInterval));
        }
    }

    /// <summary>
    /// Recovers the error boundary and reloads the widget content.
    /// </summary>
    private async Task RefreshWidget()
    {
        // Recover clears the boundary's captured exception so the next render tries the widget
        // content again instead of showing the stale error. It is null until the content branch
        // has rendered once.
        _errorBoundary?.Recover();
        await LoadWidgetContent();
    }

    /// <summary>
    /// Resets the consecutive-error circuit breaker, clears error state, and reloads the widget.
    /// </summary>
    private async Task RetryWidget()
    {
        // An explicit retry resets the error count before loading. That puts the timer back to the
        // configured interval at once instead of waiting for a successful load.
        _errorBoundary?.Recover();
        _consecutiveErrors = 0;
        _errorMessage      = null;
        HasError           = false;
        RestoreNormalRefreshInterval();
        await LoadWidgetContent();
    }

    /// <summary>
    /// Called when the ErrorBoundary renders an error — logs once per widget per load cycle.
    /// </summary>
    private void OnRenderError(Exception ex)
    {
        // Without this guard, every re-render of the boundary's error content would bump
        // _consecutiveErrors and shorten the path to the 300 s cap.
        if (_renderErrorLogged)
        {
            return; // Only log once per widget per render cycle
        }

        _renderErrorLogged = true;
        _consecutiveErrors++;
        _errorMessage = ex.Message;
        ApplyBackoff();
        Console.WriteLine($"Widget render error '{Widget?.Title}': {ex.Message}");
    }

    /// <summary>
    /// Recreates the refresh timer with exponential backoff after consecutive errors.
    /// The interval doubles with each consecutive error, capped at 300 seconds (5 minutes).
    /// </summary>
    private void ApplyBackoff()
    {
        // Backoff starts only at the second consecutive error. A single failure keeps the normal
        // interval, and widgets without auto-refresh never get a timer here.
        if (Widget == null || Widget.RefreshInterval <= 0 || _consecutiveErrors < 2 || _disposed)
        {
            return;
        }

        // The old timer is disposed before a new one replaces it, so at most one timer fires for
        // this host. Otherwise the normal-rate and backoff timers would both keep calling
        // RefreshWidget.
        _refreshTimer?.Dispose();
        // Worked example: with a 30 s interval, 2 errors give 30 × 2 = 60 s, 3 give 120 s, 4 give
        // 240 s, and 5 or more are held at 300 s; an interval already above 300 s is the cap
        // itself, so backoff never shortens it. The cap is applied before the cast to int, so
        // large error counts cannot overflow.
        int newInterval = (int)Math.Min(Widget.RefreshInterval * Math.Pow(2, _consecutiveErrors - 1), Math.Max(300, Widget.RefreshInterval));
        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            await InvokeAsync(async () => { await RefreshWidget(); });
        }, null,
        TimeSpan.FromSeconds(newInterval),
        TimeSpan.FromSeconds(newInterval));
        Console.WriteLine($"Widget '{Widget.Title}' backoff: {newInterval}s (errors: {_consecutiveErrors})");
    }

    /// <summary>
    /// Restores the original refresh interval after a successful load following a backoff period.
    /// </summary>
    private void RestoreNormalRefreshInterval()
    {
        if (Widget == null || Widget.RefreshInterval <= 0)
        {
            return;
        }

        // Only restore once the consecutive-error count has been reset
        if (_consecutiveErrors == 0)
        {
            SetupAutoRefresh();
        }
    }

    /// <summary>
    /// Toggles the collapsed state of the widget body.
    /// </summary>
    private void ToggleCollapsed()
    {
        IsCollapsed = !IsCollapsed;
    }

    /// <summary>
    /// Builds the inline CSS style string from widget dimension overrides and constraints.
    /// </summary>
    private string GetWidgetStyle()
    {
        // When GridManaged, fill the grid cell — the grid sets width/height via CSS Grid
        if (GridManaged)
        {
            return "width: 100%; height: 100%;";
        }

        var styles = new List<string>();

        if (!string.IsNullOrEmpty(WidthOverride))
        {
            styles.Add($"width: {WidthOverride}");
        }
        else if (Widget != null && Widget.DefaultWidth > 0)
        {
            styles.Add($"width: {Widget.DefaultWidth}px");
        }

        if (!string.IsNullOrEmpty(HeightOverride))
        {
            styles.Add($"height: {HeightOverride}");
        }
        else if (Widget != null && !IsCollapsed && Widget.DefaultHeight > 0)
        {
            styles.Add($"height: {Widget.DefaultHeight}px");
        }

        if (Widget != null && Widget.MinWidth > 0)
        {
            styles.Add($"min-width: {Widget.MinWidth}px");
        }

        if (Widget != null && !IsCollapsed && Widget.MinHeight > 0)
        {
            styles.Add($"min-height: {Widget.MinHeight}px");
        }

        return string.Join("; ", styles);
    }

    /// <summary>
    /// Releases the auto-refresh timer when the component is removed.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _refreshTimer?.Dispose();
    }
}
