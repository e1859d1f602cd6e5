namespace MelnoLia.AMS.Shell;

/// <summary>
/// Reads the persisted shell chrome mode and broadcasts changes, so the
/// shell's layout switcher can offer "next mode" buttons.
/// </summary>
public interface IShellChromePreference
{
    /// <summary>Gets the current chrome mode.</summary>
    Task<ShellChromeMode> GetModeAsync();

    /// <summary>Raised when the chrome mode changes for this consumer.</summary>
    event Action Changed;
}
