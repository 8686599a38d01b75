using System.Numerics;
using System.Security.Cryptography;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.KeyExchange;

/// <summary>
/// diffie-hellman-group14-sha256 key exchange algorithm.
/// Uses 2048-bit MODP group per RFC 3526 with SHA-256.
/// </summary>
public sealed class DiffieHellmanGroup14Sha256 : IKeyExchangeAlgorithm
{
    private BigInteger _privateKey;
    private BigInteger _publicKey;
    private readonly BigInteger _p;
    private readonly BigInteger _g;
    private bool _disposed;

    public DiffieHellmanGroup14Sha256()
    {
        // Convert from big-endian to little-endian for BigInteger
        var pBytes = DiffieHellmanGroups.Group14P;
        var gBytes = DiffieHellmanGroups.Group14G;
        Array.Reverse(pBytes);
        Array.Reverse(gBytes);

        _p = new BigInteger(pBytes, isUnsigned: true, isBigEndian: false);
        _g = new BigInteger(gBytes, isUnsigned: true, isBigEndian: false);
    }

    public string Name => "diffie-hellman-group14-sha256";

    public string HashAlgorithmName => "SHA-256";

    public int HashSize => 32;

    /// <summary>
    /// Generate the exchange value (public key) to send to the peer.
    /// </summary>
    public byte[] GenerateExchangeValue()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DiffieHellmanGroup14Sha256));

        // Generate private key: random value in range [2, p-2]
        _privateKey = SshBinaryHelpers.GenerateRandomBigInteger(_p - 1);

        // Compute public key: g^x mod p
        _publicKey = BigInteger.ModPow(_g, _privateKey, _p);

        return SshBinaryHelpers.EncodeMpInt(_publicKey);
    }

    /// <summary>
    /// Derive the shared secret from the peer's exchange value.
    /// </summary>
    public byte[] DeriveSharedSecret(ReadOnlySpan<byte> peerExchangeValue)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DiffieHellmanGroup14Sha256));

        if (_privateKey == BigInteger.Zero)
            throw new InvalidOperationException("Must call GenerateExchangeValue first");

        // Parse peer's public key
        SshBinaryHelpers.DecodeMpInt(peerExchangeValue, out var peerPublicKey);

        // Validate peer's public key: must be in range [2, p-2]
        if (peerPublicKey <= 1 || peerPublicKey >= _p - 1)
            throw new ArgumentException("Invalid peer exchange value: out of valid range");

        // Compute shared secret: peer_pub^my_priv mod p
        var sharedSecret = BigInteger.ModPow(peerPublicKey, _privateKey, _p);

        // Check for zero shared secret (should not happen with valid keys)
        if (sharedSecret == BigInteger.Zero)
            throw new CryptographicException("Shared secret is zero");

        return SshBinaryHelpers.EncodeMpInt(sharedSecret);
    }

    /// <summary>
    /// Compute the exchange hash H for host key verification.
    /// </summary>
    public byte[] ComputeExchangeHash(ExchangeHashData data)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DiffieHellmanGroup14Sha256));

        using var hash = IncrementalHash.CreateHash(new HashAlgorithmName("SHA256"));

        // Per RFC 4253 Section 8:
        // H = HASH(V_C || V_S || I_C || I_S || K_S || e || f || K)
        // where all values are encoded as strings

        // V_C - client version string
        SshBinaryHelpers.WriteString(hash, data.ClientVersion);

        // V_S - server version string
        SshBinaryHelpers.WriteString(hash, data.ServerVersion);

        // I_C - client KEXINIT payload
        SshBinaryHelpers.WriteString(hash, data.ClientKexInit);

        // I_S - server KEXINIT payload
        SshBinaryHelpers.WriteString(hash, data.ServerKexInit);

        // K_S - server host key
        SshBinaryHelpers.WriteString(hash, data.HostKey);

        // e - client exchange value (already includes mpint encoding)
        SshBinaryHelpers.WriteMpIntBytes(hash, data.ClientExchangeValue);

        // f - server exchange value
        SshBinaryHelpers.WriteMpIntBytes(hash, data.ServerExchangeValue);

        // K - shared secret
        SshBinaryHelpers.WriteMpIntBytes(hash, data.SharedSecret);

        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Compute SHA-256 hash.
    /// </summary>
    public byte[] ComputeHash(ReadOnlySpan<byte> data)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DiffieHellmanGroup14Sha256));

        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(data.ToArray());
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            // Clear sensitive data
            _privateKey = BigInteger.Zero;
            _publicKey = BigInteger.Zero;
            _disposed = true;
        }
    }
}
