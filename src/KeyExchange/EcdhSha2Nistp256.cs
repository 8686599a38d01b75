using System.Numerics;
using System.Security.Cryptography;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.KeyExchange;

/// <summary>
/// ecdh-sha2-nistp256 key exchange algorithm.
/// Uses NIST P-256 elliptic curve per RFC 5656 with SHA-256.
/// </summary>
public sealed class EcdhSha2Nistp256 : IKeyExchangeAlgorithm
{
    private ECDiffieHellman? _ecdh;
    private bool _disposed;

    public string Name => "ecdh-sha2-nistp256";

    public string HashAlgorithmName => "SHA-256";

    public int HashSize => 32;

    /// <summary>
    /// Generate the exchange value (public key) to send to the peer.
    /// Returns the public key as an uncompressed EC point (65 bytes).
    /// </summary>
    public byte[] GenerateExchangeValue()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp256));

        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        var parameters = _ecdh.ExportParameters(false);

        if (parameters.Q.X is null || parameters.Q.Y is null)
            throw new CryptographicException("Failed to export ECDH public key");

        // Format as uncompressed point: 0x04 || X || Y
        var publicKey = new byte[65];
        publicKey[0] = 0x04;

        // Ensure X and Y are 32 bytes each (pad with zeros if needed)
        var xBytes = EnsureLength(parameters.Q.X, 32);
        var yBytes = EnsureLength(parameters.Q.Y, 32);

        xBytes.CopyTo(publicKey.AsSpan(1, 32));
        yBytes.CopyTo(publicKey.AsSpan(33, 32));

        return publicKey;
    }

    /// <summary>
    /// Derive the shared secret from the peer's exchange value.
    /// </summary>
    public byte[] DeriveSharedSecret(ReadOnlySpan<byte> peerExchangeValue)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp256));

        if (_ecdh is null)
            throw new InvalidOperationException("Must call GenerateExchangeValue first");

        // Parse SSH ECDH format: [0x04] || X || Y (uncompressed point, 65 bytes)
        if (peerExchangeValue.Length != 65 || peerExchangeValue[0] != 0x04)
            throw new ArgumentException("Invalid peer public key format");

        var xBytes = peerExchangeValue.Slice(1, 32).ToArray();
        var yBytes = peerExchangeValue.Slice(33, 32).ToArray();

        var peerParams = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = xBytes, Y = yBytes }
        };

        using var peerEcdh = ECDiffieHellman.Create(peerParams);

        var sharedSecret = _ecdh.DeriveRawSecretAgreement(peerEcdh.PublicKey);

        // Check for zero shared secret
        var isZero = true;
        foreach (var b in sharedSecret)
        {
            if (b != 0)
            {
                isZero = false;
                break;
            }
        }

        if (isZero)
            throw new CryptographicException("Shared secret is zero");

        // SSH ECDH shared secret is mpint (arbitrary precision integer)
        // DeriveRawSecretAgreement returns big-endian, but BigInteger uses little-endian
        // So we need to reverse the bytes before converting
        var sharedSecretReversed = (byte[])sharedSecret.Clone();
        Array.Reverse(sharedSecretReversed);
        var bigIntSecret = new BigInteger(sharedSecretReversed, isUnsigned: true, isBigEndian: false);
        return SshBinaryHelpers.EncodeMpInt(bigIntSecret);
    }

    /// <summary>
    /// Compute the exchange hash H for host key verification.
    /// </summary>
    public byte[] ComputeExchangeHash(ExchangeHashData data)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp256));

        using var hash = IncrementalHash.CreateHash(new HashAlgorithmName("SHA256"));

        // Per RFC 5656 Section 4:
        // H = HASH(V_C || V_S || I_C || I_S || K_S || Q_C || Q_S || K)
        // where Q_C and Q_S are the ECDH public keys encoded as strings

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

        // Q_C - client ECDH public key (65 bytes, uncompressed point format)
        // In KEXECDH_INIT, Q_C is transmitted as string
        SshBinaryHelpers.WriteString(hash, data.ClientExchangeValue);

        // Q_S - server ECDH public key (65 bytes, uncompressed point format)
        // In KEXECDH_REPLY, Q_S is transmitted as string
        SshBinaryHelpers.WriteString(hash, data.ServerExchangeValue);

        // K - shared secret (mpint)
        SshBinaryHelpers.WriteMpIntBytes(hash, data.SharedSecret);

        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Compute SHA-256 hash.
    /// </summary>
    public byte[] ComputeHash(ReadOnlySpan<byte> data)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp256));

        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(data.ToArray());
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _ecdh?.Dispose();
            _ecdh = null;
            _disposed = true;
        }
    }

    private static byte[] EnsureLength(byte[] value, int targetLength)
    {
        if (value.Length == targetLength)
            return value;

        if (value.Length > targetLength)
        {
            // Remove leading zeros
            var start = 0;
            while (start < value.Length - targetLength && value[start] == 0)
                start++;

            if (value.Length - start != targetLength)
                throw new CryptographicException("Value too large for target length");

            return value.AsSpan(start, targetLength).ToArray();
        }

        // Pad with leading zeros
        var result = new byte[targetLength];
        value.CopyTo(result.AsSpan(targetLength - value.Length));
        return result;
    }
}
