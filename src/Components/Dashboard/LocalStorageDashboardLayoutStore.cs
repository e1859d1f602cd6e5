using System.Text.Json;
using Microsoft.JSInterop;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Components.Dashboard;

/// <summary>
/// localStorage-backed dashboard layouts, one entry per user and layout — the same failure posture
/// as LocalStorageDesktopLayoutStore: any storage error reads as "no saved layout".
/// </summary>
public sealed class LocalStorageDashboardLayoutStore : IDashboardLayoutStore
{
    public const string KeyPrefix = "melnolia_dashboard_layout";
    private readonly IJSRuntime _js;

    public LocalStorageDashboardLayoutStore(IJSRuntime js)
    {
        _js = js;
    }

    private static string Key(string userId, string layoutId) => $"{KeyPrefix}:{userId}:{layoutId}";

    public async Task<DashboardLayout?> LoadLayoutAsync(string userId, string layoutId)
    {
        try
        {
            var raw = await _js.InvokeAsync<string?>("localStorage.getItem", Key(userId, layoutId));
            return string.IsNullOrEmpty(raw) ? null : JsonSerializer.Deserialize<DashboardLayout>(raw);
        }
        catch
        {
            // Interop errors (e.g. while prerendering) and bad JSON mean no saved layout.
            return null;
        }
    }

    public Task SaveLayoutAsync(string userId, DashboardLayout layout) =>
        _js.InvokeVoidAsync("localStorage.setItem", Key(userId, layout.LayoutId), JsonSerializer.Serialize(layout)).AsTask();

    public Task DeleteLayoutAsync(string userId, string layoutId) =>
        _js.InvokeVoidAsync("localStorage.removeItem", Key(userId, layoutId)).AsTask();
}
