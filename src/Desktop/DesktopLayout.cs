using System.Collections.Generic;
using MelnoLia.AMS.Shell;

namespace MelnoLia.AMS.Desktop;

/// <summary>
/// The whole desktop surface state, persisted as one blob per browser (localStorage).
/// Icon positions live here — NOT in each module's metadata — and keeping the layout
/// per-browser lets every user arrange the desktop independently.
/// </summary>
public sealed class DesktopLayout
{
    /// <summary>null/empty = fall back to the admin-configured wallpaper.</summary>
    public string? Wallpaper { get; set; }

    public string? Accent { get; set; }

    /// <summary>Browser-local logo override; null = use the configured brand logo.</summary>
    public string? LogoUrl { get; set; }

    /// <summary>
    /// ChromeMode defaults to the enum's zero value when absent from stored JSON.
    /// </summary>
    public ShellChromeMode ChromeMode { get; set; }

    /// <summary>True once the user has actually moved/edited something.</summary>
    public bool Customized { get; set; }

    /// <summary>
    /// Lists default to empty so a partial or older stored blob still deserializes with usable
    /// collections.
    /// </summary>
    public List<DesktopItem> Icons { get; set; } = new();
    public List<DesktopShortcut> Shortcuts { get; set; } = new();
    public List<DesktopGadget> Gadgets { get; set; } = new();

    /// <summary>Affordances the user removed from the surface ("hide sections").</summary>
    public List<string> HiddenItemKeys { get; set; } = new();
}

/// <summary>Persisted placement of an existing desktop affordance.</summary>
public sealed class DesktopItem
{
    /// <summary>
    /// ItemKey identifies which existing affordance this placement belongs to.
    /// </summary>
    public string ItemKey { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>A user-added link icon. Deliberately separate from the startup-menu
/// favorites: these are free-floating, not pinned taskbar entries.</summary>
public sealed class DesktopShortcut
{
    /// <summary>
    /// A new random id is generated per instance; deserialization overwrites it when the stored
    /// JSON carries one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "link";
    /// <summary>
    /// TargetKind decides how Target is interpreted.
    /// </summary>
    public string TargetKind { get; set; } = "page"; // page | href | module
    public string Target { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>A dashboard gadget instance that lives on the desktop surface.</summary>
public sealed class DesktopGadget
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string WidgetId { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Default gadget size is 220 by 180 when none is stored.
    /// </summary>
    public double W { get; set; } = 220;
    public double H { get; set; } = 180;
    public bool Collapsed { get; set; }
}
