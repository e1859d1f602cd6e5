/*
 * Installs modules from the repository into a folder tree of the form modules path, then module
 * id, then version, and lists or removes those folders. InstallModuleAsync finds the module record
 * and skips the install if that version's folder already exists. Otherwise it downloads the
 * package into the cache subfolder, checks it with VerifyPackageAsync, extracts it and deletes the
 * download. When a scope factory was supplied, it then has a ModuleLoader from a new scope load
 * the module. GetInstalledModules reads the same tree back, and install and uninstall report
 * failure through return values instead of throwing.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.AMS.Services;

/// <summary>
/// Service for downloading and installing modules from the repository
/// </summary>
public class ModuleInstaller
{
    private readonly IModuleRepositoryClient _repositoryClient;
    private readonly string _modulesPath;
    private readonly ILogger<ModuleInstaller> _logger;
    /// <summary>
    /// When null, installed modules are only extracted to disk and are not loaded into the running
    /// process.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;

    public ModuleInstaller(
        IModuleRepositoryClient repositoryClient,
        IConfiguration configuration,
        ILogger<ModuleInstaller> logger,
        IServiceScopeFactory? scopeFactory = null)
    {
        _repositoryClient = repositoryClient;
        _scopeFactory = scopeFactory;
        // The default "modules" is a relative path, so it resolves against the process's current
        // directory.
        _modulesPath = configuration["AMS:ModulesPath"] ?? "modules";
        _logger = logger;

        // Ensure modules directory exists
        Directory.CreateDirectory(_modulesPath);
        // The cache folder is created before any download can target it, and GetInstalledModules
        // skips it by name.
        Directory.CreateDirectory(Path.Combine(_modulesPath, "cache"));
    }

    /// <summary>
    /// Install a module from the repository
    /// </summary>
    public async Task<InstallResult> InstallModuleAsync(string moduleId, string? version = null)
    {
        try
        {
            _logger.LogInformation("Installing module {ModuleId} version {Version}", moduleId, version ?? "latest");

            // Get module information
            var module = version != null
                ? (await _repositoryClient.GetModuleVersionsAsync(moduleId))
                    .FirstOrDefault(m => m.Version == version)
                : await _repositoryClient.GetModuleAsync(moduleId);

            // Module is null when the repository has no match. With a version given, the match is
            // an exact, case-sensitive string comparison, so "1.0" does not find "1.0.0".
            if (module == null)
            {
                return InstallResult.Failure($"Module '{moduleId}' not found in repository");
            }

            // Check if already installed
            var installPath = Path.Combine(_modulesPath, moduleId, module.Version);
            // Only the folder's existence is checked, so an existing version folder returns
            // AlreadyInstalled, with IsSuccess true, without downloading anything.
            if (Directory.Exists(installPath))
            {
                _logger.LogWarning("Module {ModuleId} v{Version} is already installed", moduleId, module.Version);
                return InstallResult.AlreadyInstalled(module);
            }

            // Download module package
            var cachePath = Path.Combine(_modulesPath, "cache");
            var packagePath = await _repositoryClient.DownloadModuleAsync(moduleId, module.Version, cachePath);

            _logger.LogInformation("Downloaded module package to {Path}", packagePath);

            // Verify package
            var packageBytes = await File.ReadAllBytesAsync(packagePath);
            // The whole package is read into memory so the same bytes are both hashed and
            // signature-checked, and all of this happens before anything is extracted.
            var verificationResult = await VerifyPackageAsync(packageBytes, module);

            if (!verificationResult.IsValid)
            {
                // The rejected download is removed from the cache, and the install folder has not
                // been created yet, so nothing is left behind.
                File.Delete(packagePath);
                return InstallResult.Failure($"Package verification failed: {verificationResult.Error}");
            }

            // Create installation directory
            Directory.CreateDirectory(installPath);

            // Extract package; a failed extraction leaves no half-installed folder behind
            try
            {
                // The install folder was just created, so overwriting only matters for duplicate
                // entries. On any error the folder is deleted and the exception rethrown, and the
                // outer catch turns it into a Failure.
                ZipFile.ExtractToDirectory(packagePath, installPath, overwriteFiles: true);
            }
            catch
            {
                Directory.Delete(installPath, recursive: true);
                throw;
            }
            _logger.LogInformation("Extracted module to {Path}", installPath);

            // Clean up cache
            File.Delete(packagePath);

            _logger.LogInformation("Successfully installed module {ModuleId} v{Version}", moduleId, module.Version);

            // Activate it through the loader, from the same folder a restart loads it from
            if (_scopeFactory != null)
            {
                // The scope, and with it the ModuleLoader, is disposed once loading finishes. If
                // loading throws, the files stay extracted on disk but the method still returns a
                // Failure.
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ModuleLoader>()
                    .LoadModuleFromDirectoryAsync(ModuleLoader.InstalledLibDirectory(installPath), moduleId);
            }

            return InstallResult.Success(module, installPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install module {ModuleId}", moduleId);
            // Every exception ends here, including download, extraction and load errors, so
            // callers get a Failure result and never an exception.
            return InstallResult.Failure($"Installation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uninstall a module
    /// </summary>
    public Task<bool> UninstallModuleAsync(string moduleId, string version)
    {
        try
        {
            // Only the version folder is deleted. The module id folder remains even when it
            // becomes empty, and nothing here unloads an already loaded module from the process.
            var installPath = Path.Combine(_modulesPath, moduleId, version);

            if (!Directory.Exists(installPath))
            {
                _logger.LogWarning("Module {ModuleId} v{Version} is not installed", moduleId, version);
                return Task.FromResult(false);
            }

            Directory.Delete(installPath, recursive: true);
            _logger.LogInformation("Uninstalled module {ModuleId} v{Version}", moduleId, version);

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to uninstall module {ModuleId} v{Version}", moduleId, version);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Verify package integrity and signature
    /// </summary>
    private async Task<(bool IsValid, string? Error)> VerifyPackageAsync(byte[] packageBytes, ModulePackage module)
    {
        // 1. Verify SHA256 hash
        if (!string.IsNullOrEmpty(module.Sha256))
        {
            // The hash is written as 64 lower-case hex characters, and the expected value is
            // lowercased too, so its case does not matter. FixedTimeEquals returns false when the
            // lengths differ. An empty or null Sha256 skips this check and leaves only the
            // signature.
            var computedHash = Convert.ToHexString(SHA256.HashData(packageBytes)).ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(computedHash),
                System.Text.Encoding.ASCII.GetBytes(module.Sha256.ToLowerInvariant())))
            {
                return (false, "SHA256 hash mismatch");
            }
        }

        // 2. Verify Ed25519 signature; a package without one is refused
        if (module.Signature == null || module.Signature.Length == 0 ||
            module.SignatureAlgorithm != "Ed25519")
        {
            // The signature is required. A null or empty signature, or any algorithm name other
            // than exactly "Ed25519", is refused.
            return (false, "Package has no Ed25519 signature");
        }

        var publicKeyBytes = await _repositoryClient.GetPublicKeyAsync();
        // The key is fetched again for every install and must be exactly the 32-byte raw Ed25519
        // public key.
        if (publicKeyBytes == null || publicKeyBytes.Length != Ed25519PublicKeyParameters.KeySize)
        {
            return (false, "Could not retrieve repository public key for signature verification");
        }

        var publicKey = new Ed25519PublicKeyParameters(publicKeyBytes, 0);
        var verifier = new Ed25519Signer();
        verifier.Init(false, publicKey);
        // The signature covers the raw package bytes as downloaded, not the extracted files.
        verifier.BlockUpdate(packageBytes, 0, packageBytes.Length);
        if (!verifier.VerifySignature(module.Signature!))
        {
            return (false, "Ed25519 signature verification failed");
        }

        return (true, null);
    }

    /// <summary>
    /// Get all installed modules
    /// </summary>
    public IEnumerable<InstalledModule> GetInstalledModules()
    {
        var modules = new List<InstalledModule>();

        if (!Directory.Exists(_modulesPath))
        {
            // Returns an empty list instead of throwing when the modules folder is missing.
            return modules;
        }

        // Top-level folders are taken as module ids and their subfolders as versions, so any
        // subfolder counts as an installed version whatever it contains.
        foreach (var moduleDir in Directory.GetDirectories(_modulesPath))
        {
            var moduleId = Path.GetFileName(moduleDir);
            // "cache" holds downloads and "data" the loader's module data folders
            if (moduleId == "cache" || moduleId == "data")
                continue;

            foreach (var versionDir in Directory.GetDirectories(moduleDir))
            {
                var version = Path.GetFileName(versionDir);
                modules.Add(new InstalledModule
                {
                    ModuleId = moduleId,
                    Version = version,
                    InstallPath = versionDir,
                    InstalledDate = Directory.GetCreationTime(versionDir)
                });
            }
        }

        return modules;
    }
}

/// <summary>
/// Result of module installation operation
/// </summary>
public class InstallResult
{
    /// <summary>
    /// IsSuccess is true both for a new install and for an already installed one, so
    /// WasAlreadyInstalled tells them apart. In that case InstallPath is null, and ErrorMessage is
    /// set only by Failure.
    /// </summary>
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public ModulePackage? Module { get; init; }
    public string? InstallPath { get; init; }
    public bool WasAlreadyInstalled { get; init; }

    public static InstallResult Success(ModulePackage module, string installPath) =>
        new() { IsSuccess = true, Module = module, InstallPath = installPath };

    public static InstallResult AlreadyInstalled(ModulePackage module) =>
        new() { IsSuccess = true, Module = module, WasAlreadyInstalled = true };

    public static InstallResult Failure(string error) =>
        new() { IsSuccess = false, ErrorMessage = error };
}

/// <summary>
/// Information about an installed module
/// </summary>
public class InstalledModule
{
    public required string ModuleId { get; init; }
    public required string Version { get; init; }
    public required string InstallPath { get; init; }
    public DateTime InstalledDate { get; init; }
}
