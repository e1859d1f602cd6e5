using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Interfaces;

/// <summary>
/// A module that can contribute its own blocks to the Site Builder palette
/// (in addition to the built-in core blocks). The SiteBuilder module merges
/// every installed provider's blocks into its palette on render.
/// </summary>
public interface ISiteBuilderContributor
{
    /// <summary>
    /// The SiteBuilder module merges these into its palette on every render, so keep this quick and
    /// free of side effects.
    /// </summary>
    IEnumerable<SiteBuilderBlock> GetSiteBuilderBlocks();
}

/// <summary>
/// A module that can contribute editing recipes ("a BlogPost card is a
/// C.Grid.Col > C.Card with this Blog + PageModel") so the Site Builder's
/// design mode can wrap selected blocks as a unit.
/// </summary>
public interface ISiteBuilderRecipeProvider
{
    /// <summary>
    /// Recipes let design mode wrap a group of selected blocks and treat them as one unit.
    /// </summary>
    IEnumerable<SiteBuilderRecipe> GetSiteBuilderRecipes();
}
