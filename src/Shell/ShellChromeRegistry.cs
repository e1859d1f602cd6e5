/*
 * Maps each chrome mode to a component type; registering a mode again replaces its type, and
 * Resolve falls back to the Classic entry, then null.
 */
using System.Collections.Concurrent;

namespace MelnoLia.AMS.Shell;

public sealed class ShellChromeRegistry : IShellChromeRegistry
{
    private readonly ConcurrentDictionary<ShellChromeMode, Type> _map = new();

    public void Register(ShellChromeMode mode, Type chromeComponentType) => _map[mode] = chromeComponentType;

    public Type? Resolve(ShellChromeMode mode)
        => _map.TryGetValue(mode, out var t) ? t : _map.TryGetValue(ShellChromeMode.Classic, out var def) ? def : null!;
}
