namespace MelnoLia.AMS.Models;

/// <summary>
/// Describes a Site Builder site recipe/template for pre-populating a new site.
/// </summary>
public class SiteBuilderRecipe
{
    /// <summary>Recipe identifier, e.g. "community-event-pack", "stream-station-pack".</summary>
    public required string Id { get; init; }

    /// <summary>Display title shown in the recipe picker.</summary>
    public required string Title { get; init; }

    /// <summary>Category for grouping, e.g. "Community", "Stream", "Commerce".</summary>
    public string Category { get; init; } = "General";

    /// <summary>Short description of what this recipe creates.</summary>
    public required string Description { get; init; }

    /// <summary>Emoji or icon string shown in the recipe card.</summary>
    public string? Icon { get; init; }

    /// <summary>Suggested theme for sites created from this recipe.</summary>
    public string SuggestedTheme { get; init; } = "dark-professional";

    /// <summary>Default pages that will be created.</summary>
    public SiteBuilderRecipePage[] DefaultPages { get; init; } = Array.Empty<SiteBuilderRecipePage>();

    /// <summary>Tags associated with the recipe.</summary>
    public string[] Tags { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Describes a single page within a recipe.
/// </summary>
public class SiteBuilderRecipePage
{
    /// <summary>Page title.</summary>
    public required string Title { get; init; }

    /// <summary>URL slug for the page.</summary>
    public required string Slug { get; init; }

    /// <summary>Whether this is the home page.</summary>
    public bool IsHome { get; init; }

    /// <summary>Layout code to use (default "single").</summary>
    public string LayoutCode { get; init; } = "single";
}
