using Microsoft.EntityFrameworkCore;
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Service for managing domains and resolving hostnames to platforms
/// </summary>
public interface IDomainService
{
    /// <summary>
    /// Gets the AMS domain info by hostname (lightweight Hostname entity)
    /// </summary>
    /// <param name="hostname"></param>
    /// <returns></returns>
    Task<DomainInfo> ResolveDomainAsync(string hostname);
   /// <summary>
   /// Gets the default AMS hostname
   /// </summary>
   /// <returns></returns>
    Task<DomainInfo> GetDefaultDomainAsync();

    /// <summary>
    /// Gets all hostnames
    /// </summary>
    /// <returns></returns>
    Task<IEnumerable<DomainInfo>> GetAllDomainsAsync();
    /// <summary>
    /// Gets a hostname by its hostname id
    /// </summary>
    /// <param name="domainId"></param>
    /// <returns></returns>
    Task<DomainInfo> GetDomainByIdAsync(string domainId);

    /// <summary>
    /// Creates a hostname
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    Task<DomainInfo> CreateDomainAsync(CreateDomainRequest request);

    /// <summary>
    /// Updates a given hostname
    /// </summary>
    /// <param name="domainId"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    Task<DomainInfo> UpdateDomainAsync(string domainId, UpdateDomainRequest request);
    /// <summary>
    /// Deletes a given hostname
    /// </summary>
    /// <param name="domainId"></param>
    /// <returns></returns>
    Task DeleteDomainAsync(string domainId);
    /// <summary>
    /// Sets the default hostname
    /// </summary>
    /// <param name="domainId"></param>
    /// <returns></returns>
    Task SetPrimaryDomainAsync(string domainId);
   
    /// <summary>
    /// Makes a hostname inactive and hence, currently in maintenance mode
    /// Visitors will not be able to access the content contained in the hostname and will be shown 
    /// a maintenance page
    /// </summary>
    /// <param name="domainId"></param>
    /// <param name="isActive"></param>
    /// <returns></returns>
    Task<bool> SetDomainActiveAsync(string domainId, bool isActive);
    /// <summary>
    /// Gets he list of modules enabled for a given hostname
    /// </summary>
    /// <param name="domainId"></param>
    /// <returns></returns>
    IEnumerable<string> GetEnabledModulesForDomain(string domainId);
    ///<summary>
    /// Gets if a module is enabled for a given hostname
    /// </summary>
    /// <param name="domainId"></param>
    /// <param name="moduleId"></param>
    /// <returns></returns>
    bool IsModuleEnabledForDomain(string domainId, string moduleId);

    ///<summary>
    /// Link a module to a given hostname
    /// </summary>
    /// <param name="domainId"></param>
    /// <param name="moduleIds"></param>
    /// <returns></returns>
    Task SetDomainModulesAsync(string domainId, IEnumerable<string> moduleIds);

    /// <summary>
    /// Test the connection to a data store
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="provider"></param>
    /// <returns></returns>
    Task<(bool Success, string Error)> TestDatabaseConnectionAsync(string connectionString, string? provider);

    /// <summary>
    /// Reloads all hostnames into the cache
    /// </summary>
    /// <returns></returns>
    Task RefreshCacheAsync();

    #region COMMONSERVICES

    /// <summary>
    /// Get open and free services that are platform wise
    /// </summary>
    /// <returns></returns>
    Task<PlatformInfo> GetPlatformConfigurationAsync();
    
    /// <summary>
    /// Gets the list of modules that are on a platform level wide
    /// </summary>
    /// <returns></returns>
    IEnumerable<string> GetPlatformEnabledModules();

    /// <summary>
    /// Re-pulls the platform-wide configuration. Distinct
    /// from <see cref="RefreshCacheAsync"/>, which reloads the hostname
    /// cache.
    /// </summary>
    Task RefreshPlatformConfigurationAsync();
    #endregion
}
