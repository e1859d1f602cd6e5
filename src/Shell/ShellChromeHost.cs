/*
 * Picks a chrome component type from the registry for the stored mode and renders it through
 * DynamicComponent, handing Body in as that component's Body parameter. It subscribes to the
 * preference's Changed event on initialization, resolves again on each change, and unsubscribes on
 * disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MelnoLia.AMS.Shell;

// Renders the selected chrome and passes Body through as a parameter. Updates when mode changes.
public class ShellChromeHost : ComponentBase, IDisposable
{
    [Inject]
    IShellChromePreference Preference { get; set; } = default!;

    [Inject]
    IShellChromeRegistry Registry { get; set; } = default!;
    [Parameter]
    public RenderFragment? Body { get; set; }

    Type? _chromeType;
    IDictionary<string, object?> _params = new Dictionary<string, object?>();

    protected override async Task OnInitializedAsync()
    {
        Preference.Changed += OnChanged;
        await ResolveAsync();
    }

    protected override void OnParametersSet()
    {
        _params = new Dictionary<string, object?>
        {
            ["Body"] = Body
        };
    }

    private async Task ResolveAsync()
    {
        var mode = await Preference.GetModeAsync();
        _chromeType = Registry.Resolve(mode);
        _params = new Dictionary<string, object?> { ["Body"] = Body };
        StateHasChanged();
    }

    /// <summary>
    /// Changed may fire outside the renderer's context, so the resolve and its StateHasChanged are
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged()
        => InvokeAsync(async () =>
        {
            try { await ResolveAsync(); } catch { /* swallow */ }
        });

    public void Dispose() => Preference.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing renders until the first mode lookup finishes, or while no type is registered.
        if (_chromeType is null) return;

        __builder.OpenComponent<DynamicComponent>(0);
        __builder.AddComponentParameter(1, nameof(DynamicComponent.Type), _chromeType);
        __builder.AddComponentParameter(2, nameof(DynamicComponent.Parameters), _params);
        __builder.CloseComponent();
    }
}
