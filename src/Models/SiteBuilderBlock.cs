namespace MelnoLia.AMS.Models;

/// <summary>
/// Describes a Site Builder block/widget that can be placed on a page.
/// </summary>
public class SiteBuilderBlock
{
    /// <summary>Unique block identifier, e.g. "core.markdown", "events.event-list".</summary>
    public required string Id { get; init; }

    /// <summary>Display title shown in the block picker.</summary>
    public required string Title { get; init; }

    /// <summary>Category for grouping in the picker, e.g. "Content", "Media", "Events", "Commerce".</summary>
    public required string Category { get; init; }

    /// <summary>Emoji or icon string shown in picker and preview.</summary>
    public string? Icon { get; init; }

    /// <summary>Short description of what this block does.</summary>
    public string? Description { get; init; }

    /// <summary>Blazor component type to render when this block is in view/published mode.</summary>
    public required Type ComponentType { get; init; }

    /// <summary>Optional configuration component type to render in inspector/edit mode.</summary>
    public Type? ConfigComponentType { get; init; }

    /// <summary>Default parameters applied when this block is first placed.</summary>
    public Dictionary<string, object?>? DefaultParameters { get; init; }

    /// <summary>Default column width (1-12 grid).</summary>
    public int DefaultWidth { get; init; } = 12;

    /// <summary>Default height.</summary>
    public int DefaultHeight { get; init; } = 4;

    /// <summary>Minimum column width.</summary>
    public int MinWidth { get; init; } = 3;

    /// <summary>Minimum height.</summary>
    public int MinHeight { get; init; } = 2;
}
