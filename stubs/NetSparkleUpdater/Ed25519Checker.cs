// Stand-in for NetSparkleUpdater's Ed25519 signature verifier (NetSparkleUpdater is not served
// here): verifies a base64 Ed25519 signature over a file's bytes with BouncyCastle.

using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

/// <summary>
/// The public key is the base64 <paramref name="publicKey"/> when given, else the base64 text of
/// <paramref name="publicKeyFile"/> (a relative path is taken next to the executable).
/// </summary>
public sealed class Ed25519Checker(
    SecurityMode mode,
    string? publicKey = null,
    string? publicKeyFile = "NetSparkle_Ed25519.pub",
    bool readFileBeingVerifiedInChunks = false,
    int chunkSize = 25 * 1024 * 1024) : ISignatureVerifier
{
    private readonly Ed25519PublicKeyParameters? _key = LoadKey(publicKey, publicKeyFile);

    public SecurityMode SecurityMode { get; } = mode;

    private static Ed25519PublicKeyParameters? LoadKey(string? publicKey, string? publicKeyFile)
    {
        var text = publicKey;
        if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(publicKeyFile))
        {
            var path = Path.Combine(AppContext.BaseDirectory, publicKeyFile);
            if (File.Exists(path)) text = File.ReadAllText(path);
        }
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var bytes = Convert.FromBase64String(text.Trim());
            return bytes.Length == Ed25519PublicKeyParameters.KeySize ? new Ed25519PublicKeyParameters(bytes, 0) : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Valid only for a well-formed signature that matches the file under the key. No key
    /// or no signature is Invalid.</summary>
    public ValidationResult VerifySignatureOfFile(string? signature, string filePath)
    {
        if (_key == null || string.IsNullOrWhiteSpace(signature) || !File.Exists(filePath))
            return ValidationResult.Invalid;
        byte[] sig;
        try { sig = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException) { return ValidationResult.Invalid; }

        var signer = new Ed25519Signer();
        signer.Init(false, _key);
        if (readFileBeingVerifiedInChunks)
        {
            using var stream = File.OpenRead(filePath);
            var buffer = new byte[Math.Max(1, chunkSize)];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) signer.BlockUpdate(buffer, 0, read);
        }
        else
        {
            var data = File.ReadAllBytes(filePath);
            signer.BlockUpdate(data, 0, data.Length);
        }
        return signer.VerifySignature(sig) ? ValidationResult.Valid : ValidationResult.Invalid;
    }
}
