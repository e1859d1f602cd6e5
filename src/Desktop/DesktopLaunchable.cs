namespace MelnoLia.AMS.Desktop;

/// <summary>
/// A desktop affordance, as the shell consumes it. Deliberately shell-agnostic: the Web
/// desktop surface and the console view both iterate these, and a third backend must be able
/// to consume the identical shape without reaching into Web-layer assemblies.
///
/// New *section* kinds are intentionally NOT added here. A section is a razor component whose
/// visual design/CSS vertical owns, so it bundles presentation as well as data — it cannot
/// cross the TCP boundary until its Design half does. Only affordances with no presentation
/// of their own (like this launcher grid) fit the portable contract. The console grows by
/// consuming this shape and handling it in its own desktop-compatibility verticals.
/// </summary>
public sealed record DesktopLaunchable(string ItemKey, string Title, string Icon);

/// <summary>
/// One navigable area, already resolved from AMS's internal <c>NavItem</c> into plain data.
/// The split mirrors the one this codebase was built on: AMS for logic/data/communication,
/// the two shells for pure appearance — so the section projection lives here and each shell
/// only paints it.
/// </summary>
public sealed record DesktopSectionEntry(string Key, string Icon, string Title, string Path);
