/*
 * Holds an Ed25519 key pair as two raw byte arrays and converts them to and from SSH wire
 * encodings. A public key blob is a name string followed by a 32-byte key string, and a signature
 * is a name string followed by a 64-byte signature string. LoadPublicKey or LoadPrivateKey must
 * run first. Verifying and fingerprinting need only the public key, while Sign needs both arrays,
 * and only the 64-byte private form supplies both. The curve arithmetic is left to
 * Ed25519Operations, and Dispose zeroes both arrays before dropping them.
 */
using System.Security.Cryptography;
using ZaltaBex.Core.Authentication;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.HostKeys;

/// <summary>
/// Ed25519 host key algorithm.
/// </summary>
public sealed class Ed25519HostKey : IHostKeyAlgorithm
{
    private byte[]? _publicKey;
    private byte[]? _privateKey;

    public string Name => "ssh-ed25519";

    public bool HasPrivateKey => _privateKey != null;

    public void LoadPublicKey(ReadOnlySpan<byte> keyBlob)
    {
        var reader = new SshDataReader(keyBlob);

        // Read algorithm name
        var algorithmName = reader.ReadString();
        if (algorithmName != "ssh-ed25519")
            throw new ArgumentException($"Invalid key type: {algorithmName}, expected ssh-ed25519");

        // Read public key data (32 bytes for Ed25519)
        var publicKeySpan = reader.ReadStringAsSpan();
        if (publicKeySpan.Length != 32)
            throw new ArgumentException($"Invalid Ed25519 public key length: {publicKeySpan.Length}, expected 32");

        // Store the public key
        _publicKey = publicKeySpan.ToArray();
        // Loading a public key drops any private key held before, so HasPrivateKey turns false and
        // Sign throws until a private key is loaded again.
        _privateKey = null;
    }

    public void LoadPrivateKey(ReadOnlySpan<byte> privateKeyData, string? passphrase = null)
    {
        // For Ed25519, private key data is 32 or 64 bytes
        if (privateKeyData.Length == 64)
        {
            // OpenSSH format: private key (32 bytes) + public key (32 bytes)
            _privateKey = privateKeyData.Slice(0, 32).ToArray();
            // The 64-byte form is split at offset 32. The first half is kept as the private key
            // and the second half becomes the public key, replacing whatever LoadPublicKey stored.
            _publicKey = privateKeyData.Slice(32, 32).ToArray();
        }
        else if (privateKeyData.Length == 32)
        {
            // Just private key, public key derivation is not available
            _privateKey = privateKeyData.ToArray();
            // A 32-byte input ends in NotSupportedException, since this class has no way to derive
            // the public key that Sign requires.
            throw new NotSupportedException("Loading Ed25519 private key without public key is not yet supported");
        }
        else
        {
            throw new ArgumentException("Unable to parse Ed25519 private key data. Expected 64 bytes (OpenSSH format) or standard PEM format.");
        }
    }

    public byte[] GetPublicKeyBlob()
    {
        if (_publicKey == null)
            throw new InvalidOperationException("No key loaded");

        // Build SSH public key blob
        var blob = new byte[4 + 11 + 4 + 32]; // "ssh-ed25519"(15) + key(32+4)
        // The buffer is exactly 4 + 11 + 4 + 32 = 51 bytes: two length prefixes, the 11-byte name
        // and the 32-byte key, so the writer fills it with no slack.
        var writer = new SshDataWriter(blob);

        writer.WriteString("ssh-ed25519");
        writer.WriteString(_publicKey);

        return writer.ToArray();
    }

    public bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (_publicKey == null)
            throw new InvalidOperationException("No key loaded");

        // Parse SSH signature format
        var reader = new SshDataReader(signature);
        var sigAlgorithm = reader.ReadString();

        if (sigAlgorithm != "ssh-ed25519")
            throw new ArgumentException($"Invalid signature key type: {sigAlgorithm}");

        var sigData = reader.ReadStringAsSpan();
        // Other lengths are rejected here, so Ed25519Operations.Verify only sees 64-byte
        // signatures. A wrong name or length throws, while a well-formed but wrong signature
        // yields false.
        if (sigData.Length != 64)
            throw new ArgumentException($"Invalid Ed25519 signature length: {sigData.Length}, expected 64");

        return Ed25519Operations.Verify(_publicKey, data, sigData);
    }

    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        if (_privateKey == null || _publicKey == null)
            throw new InvalidOperationException("Private key not loaded");

        var signature = Ed25519Operations.Sign(_privateKey, _publicKey, data);

        // Write SSH format: string "ssh-ed25519", string signature
        var blob = new byte[4 + 11 + 4 + 64];
        // The size is 4 + 11 + 4 + 64 = 83 bytes, which leaves room for exactly one name string
        // and one 64-byte signature string.
        var writer = new SshDataWriter(blob);
        writer.WriteString("ssh-ed25519");
        writer.WriteString(signature);

        return writer.ToArray();
    }

    public string GetFingerprint(FingerprintType type = FingerprintType.Sha256)
    {
        var publicKeyBlob = GetPublicKeyBlob();

        if (type == FingerprintType.Sha256)
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(publicKeyBlob);
            // The SHA-256 of the 51-byte blob is 32 bytes. Base64 turns it into 44 characters
            // ending in one '=', which is trimmed, leaving 43 characters after the prefix.
            return "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
        }
        else
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(publicKeyBlob);
            // In the MD5 form, the 16 hash bytes are printed as lowercase hex pairs joined by
            // colons, giving 47 characters with no prefix.
            return string.Join(":", hash.Select(b => b.ToString("x2")));
        }
    }

    public void Dispose()
    {
        if (_publicKey != null)
        {
            Array.Clear(_publicKey, 0, _publicKey.Length);
            _publicKey = null;
        }

        if (_privateKey != null)
        {
            Array.Clear(_privateKey, 0, _privateKey.Length);
            _privateKey = null;
        }
    }
}
