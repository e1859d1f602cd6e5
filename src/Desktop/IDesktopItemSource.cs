namespace MelnoLia.AMS.Desktop;

/// <summary>
/// Produces the items the desktop widget should render.
/// Implemented by the host.
/// </summary>
public interface IDesktopItemSource
{
    /// <summary>Fetches the current launchable items.</summary>
    Task<IReadOnlyList<DesktopLaunchable>> GetItemsAsync();

    /// <summary>Fetches the sections available in the active app.</summary>
    IReadOnlyList<DesktopSectionEntry> GetActiveAppSections();

    /// <summary>Switches the host to the named section of the active app.</summary>
    Task SelectSectionAsync(string sectionKey);

    /// <summary>Launches the item identified by the given key.</summary>
    Task LaunchAsync(string itemKey);

    /// <summary>The active host app identifier, or null.</summary>
    string? ActiveAppKey { get; }

    /// <summary>Raised when the item source changes.</summary>
    event Action Changed;
}
