/*
 * Checks package bytes against a 32-byte Ed25519 public key given at construction. First it
 * recomputes SHA-256 and compares the lowercase hex with the expected text, ignoring case and in
 * fixed time. Then it verifies the signature over the raw bytes, not the hash, using BouncyCastle.
 * A null argument, a hash text that is not 64 characters, a mismatch or an exception all yield
 * false.
 */
using System.Security.Cryptography;

namespace MelnoLia.AMS.Modules.Runtime;

/// <summary>
/// Ed25519 signature + SHA-256 verifier against a trust root public key.
/// </summary>
public sealed class RuntimeModuleVerifier
{
    public const int SignatureSize = 64;
    public const int PublicKeySize = 32;

    private readonly byte[] _trustRootPublicKey;

    public RuntimeModuleVerifier(byte[] trustRootPublicKey)
    {
        ArgumentNullException.ThrowIfNull(trustRootPublicKey);
        if (trustRootPublicKey.Length != PublicKeySize)
            throw new ArgumentException("Ed25519 public key must be exactly 32 bytes.", nameof(trustRootPublicKey));
        // The array is kept as given and is not copied.
        _trustRootPublicKey = trustRootPublicKey;
    }

    /// <summary>
    /// Verify signature + SHA-256. <paramref name="expectedSha256"/> is compared
    /// against the freshly-computed hash of the bytes.
    /// </summary>
    public bool Verify(byte[] bytes, string expectedSha256, byte[] signature)
    {
        if (bytes == null || expectedSha256 == null || signature == null)
            return false;
        if (expectedSha256.Length != 64)
            return false;

        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Both sides are 64 ASCII bytes here. The fixed-time comparison keeps the time taken from
        // revealing how many leading characters matched.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(actual),
                System.Text.Encoding.ASCII.GetBytes(expectedSha256.ToLowerInvariant())))
            return false;

        // Ed25519 verify (Org.BouncyCastle)
        return Ed25519Verify(_trustRootPublicKey, bytes, signature);
    }

    private static bool Ed25519Verify(byte[] publicKeyBytes, byte[] data, byte[] signature)
    {
        try
        {
            var publicKey = new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKeyBytes, 0);
            var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            signer.Init(false, publicKey);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            // Any failure, such as a malformed key or signature, counts as a failed verification.
            return false;
        }
    }
}
