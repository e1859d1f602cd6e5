namespace MelnoLia.AMS.Storage;

/// <summary>
/// Storage interface for module deployment persistence.
/// </summary>
public interface IModuleStorage
{
    /// <summary>
    /// Stores a module package to storage
    /// </summary>
    /// <param name="moduleId">Module identifier</param>
    /// <param name="version">Module version</param>
    /// <param name="packageStream">Module package stream (ZIP)</param>
    Task StoreModuleAsync(string moduleId, string version, Stream packageStream);
    
    /// <summary>
    /// Retrieves a module assembly from storage
    /// </summary>
    /// <param name="moduleId">Module identifier</param>
    /// <param name="version">Module version</param>
    /// <param name="assemblyName">Assembly name (e.g., "MelnoLia.Admin.dll")</param>
    /// <returns>Assembly byte stream</returns>
    Task<Stream> GetModuleAssemblyAsync(string moduleId, string version, string assemblyName);
    
    /// <summary>
    /// Checks if a module is installed
    /// </summary>
    /// <param name="moduleId">Module identifier</param>
    /// <param name="version">Module version</param>
    /// <returns>True if installed</returns>
    Task<bool> IsModuleInstalledAsync(string moduleId, string version);
    
    /// <summary>
    /// Gets information about installed modules
    /// </summary>
    /// <returns>List of installed modules</returns>
    Task<IEnumerable<InstalledModuleInfo>> GetInstalledModulesAsync();
    
    /// <summary>
    /// Deletes a module from storage
    /// </summary>
    /// <param name="moduleId">Module identifier</param>
    /// <param name="version">Module version</param>
    /// <returns>True if successful</returns>
    Task<bool> DeleteModuleAsync(string moduleId, string version);
    
    /// <summary>
    /// Lists all assemblies for a module
    /// </summary>
    /// <param name="moduleId">Module identifier</param>
    /// <param name="version">Module version</param>
    /// <returns>List of assembly names</returns>
    Task<IEnumerable<string>> GetModuleAssembliesAsync(string moduleId, string version);
}
