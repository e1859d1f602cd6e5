using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.ModuleRepository.Services;

/// <summary>
/// Reads products from the repository.
/// </summary>
public interface IProductRepositoryClient
{
    Task<ProductPackage?> GetProductAsync(string productId);
    /// <summary>Every version of a product, newest first.</summary>
    Task<IEnumerable<ProductPackage>> GetProductVersionsAsync(string productId);
    /// <summary>Whether the repository can serve the product's modules; a null version means the latest.</summary>
    Task<ProductCompatibilityResult> CheckCompatibilityAsync(string productId, string? version);
}

/// <summary>
/// <see cref="IProductRepositoryClient"/> over the repository's HTTP API.
/// </summary>
public class ProductRepositoryClient : RepositoryHttpClient, IProductRepositoryClient
{
    public ProductRepositoryClient(HttpClient httpClient, RepositoryConfiguration repository)
        : base(httpClient, repository)
    {
    }

    public Task<ProductPackage?> GetProductAsync(string productId) =>
        GetJsonAsync<ProductPackage>($"api/products/{Escape(productId)}");

    public async Task<IEnumerable<ProductPackage>> GetProductVersionsAsync(string productId) =>
        await GetJsonAsync<List<ProductPackage>>($"api/products/{Escape(productId)}/versions") ?? new List<ProductPackage>();

    public async Task<ProductCompatibilityResult> CheckCompatibilityAsync(string productId, string? version)
    {
        var query = version == null ? "" : $"?version={Escape(version)}";
        return await GetJsonAsync<ProductCompatibilityResult>($"api/products/{Escape(productId)}/compatibility{query}")
            ?? new ProductCompatibilityResult { Warnings = { $"Product '{productId}' not found" } };
    }
}
