using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.ModuleRepository.Services;

/// <summary>
/// The configured module repositories and a client for the primary one.
/// </summary>
public class RepositoryManager
{
    private readonly IReadOnlyList<RepositoryConfiguration> _repositories;
    private readonly IHttpClientFactory _httpClientFactory;

    public RepositoryManager(IEnumerable<RepositoryConfiguration> repositories, IHttpClientFactory httpClientFactory)
    {
        _repositories = repositories.ToList();
        _httpClientFactory = httpClientFactory;
    }

    public IEnumerable<RepositoryConfiguration> GetRepositories() => _repositories;

    /// <summary>A client for the enabled repository of lowest Priority, or null when none is enabled.</summary>
    public IModuleRepositoryClient? GetPrimaryClient()
    {
        var primary = _repositories.Where(r => r.Enabled).OrderBy(r => r.Priority).FirstOrDefault();
        return primary == null
            ? null
            : new ModuleRepositoryClient(_httpClientFactory.CreateClient(primary.Name), primary);
    }
}
