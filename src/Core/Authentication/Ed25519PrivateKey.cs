using System;
using ZaltaBex.Authentication;
using ZaltaBex.Primitives;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// Ed25519 private key implementation for SSH authentication.
/// Uses a managed implementation to generate Ed25519 signatures.
/// Ed25519 is the recommended signature algorithm for SSH.
/// </summary>
public sealed class Ed25519PrivateKey : SshPrivateKey
{
    private byte[]? _privateKeySeed;
    private byte[]? _publicKey;
    private bool _disposed;

    public override string Algorithm => "ssh-ed25519";

    /// <summary>
    /// Creates a new Ed25519 private key from separate private key seed and public key byte arrays.
    /// </summary>
    /// <param name="privateKeySeed">Ed25519 private key seed (32 bytes).</param>
    /// <param name="publicKey">Ed25519 public key (32 bytes).</param>
    public Ed25519PrivateKey(byte[] privateKeySeed, byte[] publicKey)
    {
        if (privateKeySeed == null)
            throw new ArgumentNullException(nameof(privateKeySeed));
        if (publicKey == null)
            throw new ArgumentNullException(nameof(publicKey));
        if (privateKeySeed.Length != 32)
            throw new ArgumentException("Private key seed must be 32 bytes", nameof(privateKeySeed));
        if (publicKey.Length != 32)
            throw new ArgumentException("Public key must be 32 bytes", nameof(publicKey));

        _privateKeySeed = new byte[32];
        _publicKey = new byte[32];

        Array.Copy(privateKeySeed, _privateKeySeed, 32);
        Array.Copy(publicKey, _publicKey, 32);
    }

    /// <summary>
    /// Gets the public key blob in SSH format.
    /// </summary>
    public override byte[] GetPublicKeyBlob()
    {
        ThrowIfDisposed();

        // SSH Ed25519 public key format: string("ssh-ed25519") + string(public key)
        var blob = new byte[4 + "ssh-ed25519".Length + 4 + 32];
        var writer = new SshDataWriter(blob);
        writer.WriteString("ssh-ed25519");
        writer.WriteString(_publicKey!);

        return blob[..writer.BytesWritten];
    }

    /// <summary>
    /// Signs the provided data using Ed25519.
    /// Ed25519 generates signatures directly without pre-hashing.
    /// </summary>
    public override byte[] Sign(ReadOnlySpan<byte> data, string? signatureAlgorithm = null)
    {
        ThrowIfDisposed();

        if (_privateKeySeed == null || _publicKey == null)
            throw new InvalidOperationException("Key material has been disposed");

        // Use our implementation of Ed25519 signing
        var signature = Ed25519Operations.Sign(_privateKeySeed, _publicKey, data);

        // SSH Ed25519 signature format: string("ssh-ed25519") + string(signature)
        var blob = new byte[4 + "ssh-ed25519".Length + 4 + 64];
        var writer = new SshDataWriter(blob);
        writer.WriteString("ssh-ed25519");
        writer.WriteString(signature);

        return blob[..writer.BytesWritten];
    }

    public override void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Securely clear sensitive key material
        if (_privateKeySeed != null)
        {
            Array.Clear(_privateKeySeed, 0, _privateKeySeed.Length);
            _privateKeySeed = null;
        }

        if (_publicKey != null)
        {
            Array.Clear(_publicKey, 0, _publicKey.Length);
            _publicKey = null;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(Ed25519PrivateKey));
    }
}
