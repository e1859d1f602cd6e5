using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Service for managing <see cref="AppRegistration"/> entries
/// (create / update / delete / regenerate key).
/// </summary>
public interface IAppRegistrationService
{
    /// <summary>
    /// Registrations are keyed by id and hostname, and ValidateApiKeyAsync maps an API key back to
    /// its registration.
    /// </summary>
    Task<List<AppRegistration>> GetAllAsync();
    Task<AppRegistration?> GetByIdAsync(string id);
    Task<AppRegistration?> GetByHostnameAsync(string hostname);
    /// <summary>Resolves an ApiKey to its registration, or null when unknown/blank.</summary>
    Task<AppRegistration?> ValidateApiKeyAsync(string apiKey);
    /// <summary>
    /// After a key is rotated with RegenerateApiKeyAsync, ValidateApiKeyAsync resolves only the new
    /// key.
    /// </summary>
    Task<AppRegistration> CreateAsync(AppRegistration app);
    Task<AppRegistration> UpdateAsync(AppRegistration app);
    Task DeleteAsync(string id);
    /// <summary>Rotates the API key.</summary>
    Task<AppRegistration?> RegenerateApiKeyAsync(string id);
}
