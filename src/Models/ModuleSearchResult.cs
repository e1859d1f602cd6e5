using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.AMS.Models
{
    /// <summary>
    /// Represents a single search result from a module.
    /// </summary>
    public class ModuleSearchResult
    {
        /// <summary>
        /// Title or name of the search result.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        
        /// <summary>
        /// Deep link URI to navigate to the result.
        /// </summary>
        public string Uri { get; set; } = string.Empty;
        
        /// <summary>
        /// Brief summary or description of the result.
        /// </summary>
        public string Summary { get; set; }
        
        /// <summary>
        /// Module that provided this result.
        /// </summary>
        public string SourceModule { get; set; }
        
        /// <summary>
        /// Type or category of the search result.
        /// </summary>
        public string Category { get; set; }
        
        /// <summary>
        /// Relevance score (higher = more relevant).
        /// </summary>
        public double Score { get; set; } = 50.0;
        
        /// <summary>
        /// Icon or emoji to display with the result.
        /// </summary>
        public string Icon { get; set; }
        
        /// <summary>
        /// Additional metadata about the result.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; }
        
        /// <summary>
        /// When the result was last modified (for sorting).
        /// </summary>
        public DateTime? LastModified { get; set; }
        
        /// <summary>
        /// Snippets showing search term highlights.
        /// </summary>
        public List<string> HighlightedSnippets { get; set; }
        
        /// <summary>
        /// Tags or keywords associated with the result.
        /// </summary>
        public List<string> Tags { get; set; }
    }
}
