using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;

namespace MelnoLia.AMS.Components;

/// <summary>
/// Smoke-test bookkeeper. After the first render it signals readiness via a JS hook and,
/// when ExposeRoutes is true, reads AMS's ModuleRegistry and hands the list of
/// non-hidden routes to another JS hook. Smoke runners poll for these signals instead of
/// scraping implicit ones, which were brittle.
///
/// Renders nothing visible.
/// </summary>
public class SmokeTestBoot : ComponentBase
{
    [Parameter]
    public bool ExposeRoutes { get; set; } = true;

    [Inject] private ModuleRegistry Registry { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder) { }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The hooks are called only once per component instance. JS interop is not available
        // before the first render.
        if (!firstRender)
        {
            return;
        }

        // Signal readiness immediately; route enumeration follows.
        await JS.InvokeVoidAsync("__smokeSetReady");

        if (ExposeRoutes)
        {
            // Entries with no path and hidden endpoints are skipped. Duplicates are removed and
            // the list is sorted, so the output is stable from run to run.
            var routes = Registry.GetAllEndPoints()
                .Where(e => !string.IsNullOrEmpty(e.Path) && e.Type != EndPointType.Hidden)
                .Select(e => e.Path!)
                .Distinct()
                .OrderBy(p => p)
                .ToArray();

            // The cast to object makes the array go to JS as one argument, not spread as params
            // arguments.
            await JS.InvokeVoidAsync("__smokeSetRoutes", (object)routes);
        }
    }
}
