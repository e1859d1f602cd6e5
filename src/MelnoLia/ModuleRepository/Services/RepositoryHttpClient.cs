using System.Net;
using System.Net.Http.Json;
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.ModuleRepository.Services;

/// <summary>
/// Common ground of the repository clients: the repository's base address and API key.
/// </summary>
public abstract class RepositoryHttpClient
{
    protected RepositoryHttpClient(HttpClient httpClient, RepositoryConfiguration repository)
    {
        Http = httpClient;
        Http.BaseAddress = new Uri(repository.Url.TrimEnd('/') + "/");
        if (!string.IsNullOrEmpty(repository.ApiKey))
            Http.DefaultRequestHeaders.Add("X-Api-Key", repository.ApiKey);
    }

    protected HttpClient Http { get; }

    /// <summary>Reads a JSON answer; a 404 gives null, any other failure throws.</summary>
    protected async Task<T?> GetJsonAsync<T>(string path, CancellationToken ct = default)
    {
        using var response = await Http.GetAsync(path, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return default;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(ct);
    }

    protected static string Escape(string value) => Uri.EscapeDataString(value);
}
