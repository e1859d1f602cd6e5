/*
 * Stores the shell chrome mode as its enum name under one localStorage key through JS interop,
 * reads it back with Classic as the fallback, and raises Changed after each write so listeners can
 * re-read it.
 */
using Microsoft.JSInterop;

namespace MelnoLia.AMS.Shell;

// Stores the choice in browser localStorage; safe across circuit restarts & tab reloads.
public sealed class LocalStorageShellChromePreference : IShellChromePreference
{
    private readonly IJSRuntime _js;

    public event Action? Changed;
    public const string Key = "melnolia_chrome_mode";

    public LocalStorageShellChromePreference(IJSRuntime js) => _js = js;

    public async Task<ShellChromeMode> GetModeAsync()
    {
        try
        {
            var raw = await _js.InvokeAsync<string?>("localStorage.getItem", Key);
            return Enum.TryParse<ShellChromeMode>(raw, out var mode) ? mode : ShellChromeMode.Classic;
        }
        catch
        {
            // Any interop failure also falls back to Classic instead of propagating.
            return ShellChromeMode.Classic;
        }
    }

    public async Task SetModeAsync(ShellChromeMode mode)
    {
        await _js.InvokeVoidAsync("localStorage.setItem", Key, mode.ToString());
        Changed?.Invoke();
    }
}
