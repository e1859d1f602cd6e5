using System.Text.Json;
using Microsoft.JSInterop;

namespace MelnoLia.AMS.Desktop;

/// <summary>
/// localStorage-backed layout store — same rationale and same failure posture as
/// LocalStorageShellChromePreference: no server persistence, any storage error just
/// yields a defaults-empty layout.
/// </summary>
public sealed class LocalStorageDesktopLayoutStore : IDesktopLayoutStore
{
    /// <summary>
    /// Changing this key orphans every layout already saved in users' browsers.
    /// </summary>
    public const string Key = "melnolia_desktop_layout";
    private readonly IJSRuntime _js;

    public LocalStorageDesktopLayoutStore(IJSRuntime js)
    {
        _js = js;
    }

    public async Task<DesktopLayout> LoadAsync()
    {
        try
        {
            var raw = await _js.InvokeAsync<string?>("localStorage.getItem", Key);
            // Missing or empty storage yields a default layout rather than null.
            if (string.IsNullOrEmpty(raw)) return new DesktopLayout();
            // A stored literal "null" deserializes to null and also falls back to defaults.
            return JsonSerializer.Deserialize<DesktopLayout>(raw) ?? new DesktopLayout();
        }
        catch
        {
            // Any interop or JSON error, including calls during prerendering when JS is
            // unavailable, yields a default layout.
            return new DesktopLayout();
        }
    }

    public async Task SaveAsync(DesktopLayout layout)
    {
        try
        {
            // The whole layout is rewritten as one JSON string on every save.
            await _js.InvokeVoidAsync("localStorage.setItem", Key, JsonSerializer.Serialize(layout));
        }
        catch
        {
            // Layout is best-effort convenience; never fail the operation over it.
        }
    }
}
