using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MelnoLia.AMS.Desktop;
using MelnoLia.AMS.Shell;

namespace MelnoLia.AMS.Extensions;

public static class ShellChromeServiceExtensions
{
    /// <summary>
    /// TryAdd keeps any registration made earlier, so a host can supply its own implementations
    /// before calling this.
    /// </summary>
    public static IServiceCollection AddShellChrome(this IServiceCollection services)
    {
        services.TryAddSingleton<IShellChromeRegistry, ShellChromeRegistry>();
        // Scoped lifetime matters because the browser-storage implementations depend on the
        // per-circuit JS runtime.
        services.TryAddScoped<IShellChromePreference, LocalStorageShellChromePreference>();
        services.TryAddScoped<IDesktopLayoutStore, LocalStorageDesktopLayoutStore>();
        // Desktop layout store is scoped to the *user / browser* rather than the
        // host — keep it consistent with the chrome preference.
        return services;
    }
}
