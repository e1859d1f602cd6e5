namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Bytes + declared identity of a runtime-loadable module package, together with
/// its expected SHA-256 (hex) and Ed25519 signature.
/// </summary>
public sealed record RuntimeModulePackage(
    string ModuleId,
    string Version,
    byte[] Bytes,
    string Sha256,
    byte[] Signature);
