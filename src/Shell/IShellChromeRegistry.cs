namespace MelnoLia.AMS.Shell;

/// <summary>
/// Resolves a shell chrome mode to its layout component type at render time.
/// Chrome modules register their layouts here.
/// </summary>
public interface IShellChromeRegistry
{
    /// <summary>
    /// Chrome modules call this so that Resolve can return the layout type at render time.
    /// </summary>
    void Register(ShellChromeMode mode, Type chromeComponentType);

    /// <summary>The registered layout for <paramref name="mode"/>, or null
    /// when none is registered.</summary>
    Type? Resolve(ShellChromeMode mode);
}

/// <summary>The shell's own chrome vocabulary.</summary>
public enum ShellChromeMode
{
    /// <summary>
    /// The values are explicit and stable because the chosen mode is stored and read back as a
    /// number.
    /// </summary>
    Classic = 0,
    Dock = 1,
    Hub = 2,
}
