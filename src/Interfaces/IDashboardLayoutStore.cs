using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Interfaces;

/// <summary>
/// Persists dashboard layouts for the dashboard UI.
/// </summary>
public interface IDashboardLayoutStore
{
    /// <summary>Resolves a layout by ID for a specific user.</summary>
    /// <param name="userId">The owning user.</param>
    /// <param name="layoutId">The layout identifier.</param>
    /// <returns>The layout, or null if not found.</returns>
    Task<DashboardLayout?> LoadLayoutAsync(string userId, string layoutId);

    /// <summary>Saves (creates or updates) a dashboard layout for the owning user.</summary>
    /// <param name="userId">The owning user.</param>
    /// <param name="layout">The layout to persist.</param>
    Task SaveLayoutAsync(string userId, DashboardLayout layout);

    /// <summary>Deletes a dashboard layout for the owning user.</summary>
    /// <param name="userId">The owning user.</param>
    /// <param name="layoutId">The layout to remove.</param>
    Task DeleteLayoutAsync(string userId, string layoutId);
}
