/*
 * Installs a product, a package of modules, by fetching its package from the product repository,
 * optionally checking compatibility, installing each module through the dependency resolver in
 * ascending Order, optionally writing per-module configuration files, and then recording the
 * outcome as the current product. That record is held in memory and mirrored to product.json under
 * the configured modules directory. The file is read once in the constructor and rewritten, or
 * deleted, after each install or uninstall. Switching and updating both go through the same
 * install path, and update checks compare the stored version with the repository's package.
 * Failures come back as result objects rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.AMS.Services
{
    /// <summary>
    /// Handles installation and management of products (collections of modules)
    /// </summary>
    public class ProductInstaller
    {
        private readonly IProductRepositoryClient _productClient;
        private readonly DependencyResolver _dependencyResolver;
        private readonly DeploymentConfigurationService _deploymentService;
        private readonly ModuleRegistry _moduleRegistry;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ProductInstaller> _logger;
        /// <summary>
        /// Path of the JSON file that persists _currentProduct, built once in the constructor as
        /// product.json inside the modules directory.
        /// </summary>
        private readonly string _productStateFile;
        /// <summary>
        /// In-memory record of the installed product; null means none is installed, and the public
        /// methods read or replace it.
        /// </summary>
        private InstalledProduct? _currentProduct;

        public ProductInstaller(
            IProductRepositoryClient productClient,
            DependencyResolver dependencyResolver,
            DeploymentConfigurationService deploymentService,
            ModuleRegistry moduleRegistry,
            IConfiguration configuration,
            ILogger<ProductInstaller> logger)
        {
            _productClient = productClient;
            _dependencyResolver = dependencyResolver;
            _deploymentService = deploymentService;
            _moduleRegistry = moduleRegistry;
            _configuration = configuration;
            _logger = logger;

            // Falls back to a relative "modules" directory when Modules:Directory is not
            // configured, so the state file then resolves against the process's working directory.
            var moduleDir = configuration["Modules:Directory"] ?? "modules";
            _productStateFile = Path.Combine(moduleDir, "product.json");
            
            // Loading here means GetCurrentProduct, update checks and uninstall see the persisted
            // product right after construction; a missing or unreadable file leaves it null.
            LoadProductState();
        }

        /// <summary>
        /// Gets the currently installed product
        /// </summary>
        public InstalledProduct? GetCurrentProduct()
        {
            // Returns the in-memory record, which may come from disk at construction and is
            // replaced by each successful install.
            return _currentProduct;
        }

        /// <summary>
        /// Installs a product and all its modules
        /// </summary>
        public async Task<ProductInstallResult> InstallProductAsync(
            string productId,
            string? version = null,
            ProductInstallOptions? options = null)
        {
            options ??= new ProductInstallOptions();
            // The result accumulates installed and failed module ids as the loop runs, so a
            // failure result still lists the modules handled before it.
            var result = new ProductInstallResult();

            try
            {
                _logger.LogInformation("Installing product {ProductId} v{Version}", productId, version ?? "latest");

                // Get product package
                var product = version != null
                    ? (await _productClient.GetProductVersionsAsync(productId)).FirstOrDefault(p => p.Version == version)
                    : await _productClient.GetProductAsync(productId);

                // With an explicit version, the whole version list is searched for an exact string
                // match, so "1.0" does not match "1.0.0"; without one, the package GetProductAsync
                // returns is used.
                if (product == null)
                {
                    result.Success = false;
                    result.ErrorMessage = $"Product '{productId}' not found";
                    return result;
                }

                // Check compatibility, unless the caller skips the check or forces the install
                if (!options.SkipCompatibilityCheck && !options.Force)
                {
                    // Passes the requested version, null when none was given, straight to the
                    // repository check; only IsCompatible decides, and the warnings become the
                    // error text.
                    var compatibility = await _productClient.CheckCompatibilityAsync(productId, version);
                    if (!compatibility.IsCompatible)
                    {
                        result.Success = false;
                        result.ErrorMessage = $"Product is not compatible: {string.Join(", ", compatibility.Warnings)}";
                        return result;
                    }
                }

                // Install modules in order
                var orderedModules = product.Modules.OrderBy(m => m.Order);
                // Modules are installed one at a time in ascending Order, and OrderBy is stable,
                // so equal Order values keep their listed order. A failed required module stops
                // the loop, leaving the modules installed before it in place and saving no product
                // state.
                foreach (var productModule in orderedModules)
                {
                    _logger.LogInformation("Installing module {ModuleId} for product", productModule.ModuleId);

                    // The constraint is reduced to a bare version by stripping leading '>', '='
                    // and spaces, so ">= 1.2.0" becomes "1.2.0"; a null constraint stays null.
                    var moduleResult = await _dependencyResolver.InstallWithDependenciesAsync(
                        productModule.ModuleId,
                        productModule.VersionConstraint?.TrimStart('>', '=', ' '));

                    if (moduleResult.IsSuccess)
                    {
                        result.InstalledModules.Add(productModule.ModuleId);
                    }
                    else if (productModule.Required)
                    {
                        result.FailedModules.Add(productModule.ModuleId);
                        result.Success = false;
                        result.ErrorMessage = $"Failed to install required module '{productModule.ModuleId}': {string.Join(", ", moduleResult.Errors)}";
                        return result;
                    }
                    else
                    {
                        // A failed optional module is recorded and skipped, so the product can
                        // still succeed without it.
                        _logger.LogWarning("Optional module {ModuleId} failed to install: {Errors}", productModule.ModuleId, string.Join(", ", moduleResult.Errors));
                        result.FailedModules.Add(productModule.ModuleId);
                    }
                }

                // Apply deployment configurations
                if (options.ApplyConfigurations)
                {
                    // Runs after all modules, for every module listed in the package including
                    // failed ones; an I/O exception here goes to the catch below, so no product
                    // state is saved.
                    await ApplyModuleConfigurationsAsync(product);
                }

                // Save product state
                _currentProduct = new InstalledProduct
                {
                    ProductId = product.Id,
                    Version = product.Version,
                    InstalledDate = DateTime.UtcNow,
                    InstalledModuleIds = result.InstalledModules,
                    ModuleVersions = product.Modules.ToDictionary(
                        m => m.ModuleId,
                        m => m.VersionConstraint ?? "latest"
                    ),
                    AppliedTheme = product.Theme
                };

                // ModuleVersions covers every listed module, not only installed ones, and keeps
                // the raw constraint text; a repeated ModuleId makes ToDictionary throw, which the
                // catch turns into a failed result. InstalledModuleIds is the same list object as
                // result.InstalledModules.
                SaveProductState();

                // Success is set even if SaveProductState could not write the file, because that
                // method only logs its errors.
                result.Success = true;
                // Every successful install asks for a restart, whichever modules changed.
                result.RequiresRestart = true;

                _logger.LogInformation("Product {ProductId} v{Version} installed successfully", product.Id, product.Version);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the repository client, the resolver or configuration writing
                // ends here as a failed result carrying the exception message.
                _logger.LogError(ex, "Failed to install product {ProductId}", productId);
                result.Success = false;
                result.ErrorMessage = $"Installation failed: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Switches to a different product (hot-swap solutions)
        /// </summary>
        public async Task<ProductInstallResult> SwitchProductAsync(
            string newProductId,
            ProductSwitchOptions? options = null)
        {
            options ??= new ProductSwitchOptions();

            // Switching is a fresh install of the new product's default package with the
            // compatibility check on; only ApplyConfigurations is carried over from the switch
            // options, and the previous record is replaced when the install succeeds.
            _logger.LogInformation("Switching from product {OldProduct} to {NewProduct}", _currentProduct?.ProductId ?? "none", newProductId);

            // Install new product
            return await InstallProductAsync(newProductId, null, new ProductInstallOptions
            {
                ApplyConfigurations = options.ApplyConfigurations
            });
        }

        /// <summary>
        /// Checks for updates to the current product
        /// </summary>
        public async Task<ProductUpdateInfo?> CheckForProductUpdateAsync()
        {
            // Null is returned in three cases: no installed product, the product missing from the
            // repository, or a failed lookup.
            if (_currentProduct == null)
            {
                return null;
            }

            try
            {
                var latestProduct = await _productClient.GetProductAsync(_currentProduct.ProductId);
                if (latestProduct == null)
                {
                    return null;
                }

                // CompareVersions returns 0 when either string fails to parse, so an unparseable
                // version never reports an update; for example, repository "2.1.0" against
                // installed "v2.0.5" gives 1, and UpdateAvailable is true.
                var isNewer = CompareVersions(latestProduct.Version, _currentProduct.Version) > 0;

                // ModulesToUpdate lists the new package's modules already present in
                // ModuleVersions, which includes modules that failed earlier; NewModules lists
                // those not successfully installed, so a previously failed module appears in both
                // lists.
                return new ProductUpdateInfo
                {
                    ProductId = _currentProduct.ProductId,
                    CurrentVersion = _currentProduct.Version,
                    LatestVersion = latestProduct.Version,
                    UpdateAvailable = isNewer,
                    ModulesToUpdate = latestProduct.Modules
                        .Where(m => _currentProduct.ModuleVersions.ContainsKey(m.ModuleId))
                        .Select(m => m.ModuleId)
                        .ToList(),
                    NewModules = latestProduct.Modules
                        .Where(m => !_currentProduct.InstalledModuleIds.Contains(m.ModuleId))
                        .Select(m => m.ModuleId)
                        .ToList()
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check for product updates");
                return null;
            }
        }

        /// <summary>
        /// Updates the current product to the latest version
        /// </summary>
        public async Task<ProductInstallResult> UpdateProductAsync()
        {
            if (_currentProduct == null)
            {
                return new ProductInstallResult
                {
                    Success = false,
                    ErrorMessage = "No product currently installed"
                };
            }

            // Reinstalls the same product from its default package with default options, so the
            // compatibility check runs and configurations are rewritten; this happens even when
            // the stored version already matches.
            return await InstallProductAsync(_currentProduct.ProductId);
        }

        /// <summary>
        /// Uninstalls the current product
        /// </summary>
        public Task<ProductUninstallResult> UninstallProductAsync(bool keepModules = false)
        {
            var result = new ProductUninstallResult();

            // Having no product counts as a successful uninstall; the method runs synchronously
            // and wraps each result in a completed task.
            if (_currentProduct == null)
            {
                result.Success = true;
                return Task.FromResult(result);
            }

            try
            {
                _logger.LogInformation("Uninstalling product {ProductId}", _currentProduct.ProductId);

                // Clearing the record first makes SaveProductState delete the state file, which is
                // how the uninstall is persisted.
                _currentProduct = null;
                SaveProductState();

                result.Success = true;
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to uninstall product");
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return Task.FromResult(result);
            }
        }

        #region Private Methods

        private async Task ApplyModuleConfigurationsAsync(ProductPackage product)
        {
            // Only modules with a non-empty Configuration get a file, written as indented JSON to
            // config/<ModuleId>.json under the modules directory; an existing file is overwritten,
            // and a module without configuration leaves any old file untouched.
            foreach (var module in product.Modules)
            {
                if (module.Configuration.Any())
                {
                    _logger.LogDebug("Applying configuration for module {ModuleId}", module.ModuleId);
                    
                    var configPath = Path.Combine(_configuration["Modules:Directory"] ?? "modules", "config", $"{module.ModuleId}.json");
                    // Creates the config directory on first use; CreateDirectory does nothing if
                    // it already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                    
                    var json = JsonSerializer.Serialize(module.Configuration, new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(configPath, json);
                }
            }
        }

        private void LoadProductState()
        {
            try
            {
                // Reads synchronously because it runs from the constructor; a JSON null leaves the
                // record null, and corrupt JSON throws into the catch, which only logs a warning.
                if (File.Exists(_productStateFile))
                {
                    var json = File.ReadAllText(_productStateFile);
                    _currentProduct = JsonSerializer.Deserialize<InstalledProduct>(json);
                    _logger.LogDebug("Loaded product state: {ProductId}", _currentProduct?.ProductId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load product state");
            }
        }

        private void SaveProductState()
        {
            try
            {
                // The directory is created first so the write below does not fail for a missing
                // folder.
                Directory.CreateDirectory(Path.GetDirectoryName(_productStateFile)!);
                
                if (_currentProduct == null)
                {
                    if (File.Exists(_productStateFile))
                    {
                        File.Delete(_productStateFile);
                    }
                }
                else
                {
                    var json = JsonSerializer.Serialize(_currentProduct, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });
                    File.WriteAllText(_productStateFile, json);
                }

                _logger.LogDebug("Saved product state");
            }
            catch (Exception ex)
            {
                // Errors are logged and never rethrown, so callers continue as if the state had
                // been saved.
                _logger.LogError(ex, "Failed to save product state");
            }
        }

        /// <summary>
        /// Returns the sign of comparing both versions after normalizing, and treats them as equal
        /// if either fails to parse; Version.TryParse needs two to four numeric parts, so "3" alone
        /// gives 0.
        /// </summary>
        private static int CompareVersions(string version1, string version2)
        {
            if (!Version.TryParse(NormalizeVersion(version1), out var v1))
            {
                return 0;
            }

            if (!Version.TryParse(NormalizeVersion(version2), out var v2))
            {
                return 0;
            }

            return v1.CompareTo(v2);
        }

        /// <summary>
        /// Strips a leading v, then build metadata after '+', then a pre-release tag after '-'. For
        /// example, "v1.4.0-beta+7" becomes "1.4.0-beta+7", then "1.4.0-beta", then "1.4.0", so a
        /// pre-release compares equal to its release. The &gt; 0 checks leave a '+' or '-' in the
        /// first position untouched.
        /// </summary>
        private static string NormalizeVersion(string version)
        {
            if (version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                version = version.Substring(1);
            }

            var plusIndex = version.IndexOf('+');
            if (plusIndex > 0)
            {
                version = version.Substring(0, plusIndex);
            }

            var dashIndex = version.IndexOf('-');
            if (dashIndex > 0)
            {
                version = version.Substring(0, dashIndex);
            }

            return version;
        }

        #endregion
    }

    #region Supporting Types

    /// <summary>
    /// Either Force or SkipCompatibilityCheck skips the repository compatibility check in
    /// InstallProductAsync; configurations are applied unless ApplyConfigurations is turned off.
    /// </summary>
    public class ProductInstallOptions
    {
        public bool SkipCompatibilityCheck { get; set; }
        public bool Force { get; set; }
        public bool ApplyConfigurations { get; set; } = true;
    }

    /// <summary>
    /// SwitchProductAsync passes ApplyConfigurations from these options into its install.
    /// </summary>
    public class ProductSwitchOptions
    {
        public bool KeepOldModules { get; set; } = true;
        public bool ApplyConfigurations { get; set; } = true;
    }

    /// <summary>
    /// Returned by UninstallProductAsync; Success is also true when no product was installed.
    /// </summary>
    public class ProductUninstallResult
    {
        public bool Success { get; set; }
        public List<string> UninstalledModules { get; set; } = new();
        public string? ErrorMessage { get; set; }
    }

    #endregion
}
