using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Interfaces;

/// <summary>
/// Interface implemented by modules that support universal (server-side) search.
/// </summary>
public interface IModuleSearchProvider
{
    /// <summary>
    /// Performs a server-side search for the specified query string.
    /// </summary>
    /// <param name="query">The search term entered by the user.</param>
    /// <param name="cancellationToken">Cancellation token for the async operation.</param>
    /// <returns>Collection of search results.</returns>
    Task<IEnumerable<ModuleSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the list of supported search categories for this module.
    /// </summary>
    IEnumerable<string> SupportedCategories { get; }

    /// <summary>
    /// Searches within a specific category.
    /// </summary>
    /// <param name="query">The search term.</param>
    /// <param name="category">The category to search within.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of search results.</returns>
    Task<IEnumerable<ModuleSearchResult>> SearchCategoryAsync(string query, string category, CancellationToken cancellationToken = default);
}
