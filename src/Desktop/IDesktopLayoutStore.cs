namespace MelnoLia.AMS.Desktop;

/// <summary>
/// Persists the desktop layout for a user.
/// </summary>
public interface IDesktopLayoutStore
{
    /// <summary>Loads the layout for the current user, or null if no layout has been saved.</summary>
    Task<DesktopLayout?> LoadAsync();

    /// <summary>Saves the layout for the current user, creating or replacing as needed.</summary>
    Task SaveAsync(DesktopLayout layout);
}
