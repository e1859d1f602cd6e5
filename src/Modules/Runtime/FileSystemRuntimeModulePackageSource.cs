/*
 * Resolves a module id and version to a package read from a configured root directory, returning
 * null instead of throwing for rejected names, absent files, malformed content or read errors.
 * Names are screened for separators and "..", and then the canonical path must lie strictly inside
 * the root. Files are read only when all three exist, and the signature and hash text are then
 * checked for length.
 */
using Microsoft.Extensions.Logging;

namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Looks in <c>{packageDir}/{moduleId}/{version}/</c> for a complete set of
/// <c>package.nupkg + package.sha256 + package.sig</c>.
/// Any missing file is treated as "not yet published" so a half-uploaded
/// drop never accidentally loads.
/// </summary>
public sealed class FileSystemRuntimeModulePackageSource : IRuntimeModulePackageSource
{
    private readonly string _packageDir;
    private readonly ILogger _logger;

    public FileSystemRuntimeModulePackageSource(string packageDir, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDir);
        ArgumentNullException.ThrowIfNull(logger);
        _packageDir = packageDir;
        _logger = logger;
    }

    public async Task<RuntimeModulePackage?> ResolveAsync(string moduleId, string version, CancellationToken ct)
    {
        // Prevent path traversal: reject any segment that contains '..' or a directory separator.
        if (ContainsPathTraversal(moduleId) || ContainsPathTraversal(version))
        {
            _logger.LogWarning(
                "Path traversal attempt rejected: moduleId={ModuleId} version={Version}",
                moduleId, version);
            return null;
        }

        var combined = Path.Combine(_packageDir, moduleId, version);

        // Normalise both paths to their canonical form before comparing.
        var rootFull  = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_packageDir));
        var dir       = Path.GetFullPath(combined);
        // The appended separator keeps a sibling such as "/pkgs-old" from matching root "/pkgs",
        // and it also rejects the root itself. For example, an empty moduleId and version combine
        // to "/pkgs", which fails. The comparison is ordinal, so it is case-sensitive.
        if (!dir.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Canonical path traversal rejected: resolved dir '{Dir}' escapes root '{Root}' (moduleId={ModuleId} version={Version})",
                dir, rootFull, moduleId, version);
            return null;
        }

        var nupkgPath  = Path.Combine(dir, "package.nupkg");
        var sha256Path = Path.Combine(dir, "package.sha256");
        var sigPath    = Path.Combine(dir, "package.sig");

        // A partial set is logged at debug level like a missing package, so callers cannot tell
        // the two apart.
        if (!File.Exists(nupkgPath) || !File.Exists(sha256Path) || !File.Exists(sigPath))
        {
            _logger.LogDebug("Package not found on disk for {ModuleId} v{Version} (looked in {Dir})",
                moduleId, version, dir);
            return null;
        }

        // Only IO and access errors are caught, so a cancellation through ct reaches the caller as
        // an exception.
        try
        {
            var bytes = await File.ReadAllBytesAsync(nupkgPath, ct).ConfigureAwait(false);
            // Trimming lets a file holding 64 hex characters plus a trailing newline pass the
            // length check.
            var sha   = (await File.ReadAllTextAsync(sha256Path, ct).ConfigureAwait(false)).Trim();
            var sig   = await File.ReadAllBytesAsync(sigPath,    ct).ConfigureAwait(false);

            if (sig.Length != RuntimeModuleVerifier.SignatureSize)
            {
                _logger.LogWarning(
                    "Signature file for {ModuleId} v{Version} is {Len} bytes (expected 64); rejecting.",
                    moduleId, version, sig.Length);
                return null;
            }

            // Only the length is checked here; the characters are not checked to be hex.
            if (sha.Length != 64)
            {
                _logger.LogWarning(
                    "SHA-256 file for {ModuleId} v{Version} has unexpected length {Len}; rejecting.",
                    moduleId, version, sha.Length);
                return null;
            }

            return new RuntimeModulePackage(moduleId, version, bytes, sha, sig);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Failed to read package files for {ModuleId} v{Version} from {Dir}",
                moduleId, version, dir);
            return null;
        }
    }

    /// <summary>
    /// ".." is refused anywhere in the string, so a version like "1..2" is rejected too.
    /// </summary>
    private static bool ContainsPathTraversal(string s) =>
        s.Contains("..") || s.Contains('/') || s.Contains('\\') || s.Contains('\0');
}
