using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.ModuleRepository.Services;

/// <summary>
/// Reads modules from a repository.
/// </summary>
public interface IModuleRepositoryClient
{
    /// <summary>The latest version of a module, or null when the repository lacks it.</summary>
    Task<ModulePackage?> GetModuleAsync(string moduleId);
    /// <summary>Every version of a module, newest first.</summary>
    Task<IEnumerable<ModulePackage>> GetModuleVersionsAsync(string moduleId);
    /// <summary>Downloads a version's package into a folder and returns the file's path.</summary>
    Task<string> DownloadModuleAsync(string moduleId, string version, string targetDirectory);
    /// <summary>The repository's Ed25519 public key (32 bytes).</summary>
    Task<byte[]?> GetPublicKeyAsync();
}

/// <summary>
/// <see cref="IModuleRepositoryClient"/> over the repository's HTTP API.
/// </summary>
public class ModuleRepositoryClient : RepositoryHttpClient, IModuleRepositoryClient
{
    public ModuleRepositoryClient(HttpClient httpClient, RepositoryConfiguration repository)
        : base(httpClient, repository)
    {
    }

    public Task<ModulePackage?> GetModuleAsync(string moduleId) =>
        GetJsonAsync<ModulePackage>($"api/modules/{Escape(moduleId)}");

    public async Task<IEnumerable<ModulePackage>> GetModuleVersionsAsync(string moduleId) =>
        await GetJsonAsync<List<ModulePackage>>($"api/modules/{Escape(moduleId)}/versions") ?? new List<ModulePackage>();

    public async Task<string> DownloadModuleAsync(string moduleId, string version, string targetDirectory)
    {
        using var response = await Http.GetAsync($"api/modules/{Escape(moduleId)}/{Escape(version)}/download");
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(targetDirectory);
        var path = Path.Combine(targetDirectory, $"{moduleId}.{version}.nupkg");
        await using (var file = File.Create(path))
        {
            await response.Content.CopyToAsync(file);
        }
        return path;
    }

    public async Task<byte[]?> GetPublicKeyAsync()
    {
        using var response = await Http.GetAsync("api/publickey");
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
    }
}
