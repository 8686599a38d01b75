using System.Numerics;
using System.Security.Cryptography;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.KeyExchange;

/// <summary>
/// ECDH key exchange using NIST P-384 curve with SHA-2-384.
/// Built on .NET's System.Security.Cryptography.ECDiffieHellman.
/// Algorithm name: ecdh-sha2-nistp384
/// </summary>
public sealed class EcdhSha2Nistp384 : IKeyExchangeAlgorithm
{
    private ECDiffieHellman? _ecdh;
    private bool _disposed;

    public string Name => "ecdh-sha2-nistp384";
    public string HashAlgorithmName => "SHA-384";
    public int HashSize => 48;

    public byte[] GenerateExchangeValue()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp384));

        // Create new ECDH instance with P-384 curve
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);
        var parameters = _ecdh.ExportParameters(false);

        if (parameters.Q.X == null || parameters.Q.Y == null)
            throw new CryptographicException("Failed to export ECDH public key");

        // P-384 coordinates must be exactly 48 bytes
        var x = EnsureLength(parameters.Q.X, 48);
        var y = EnsureLength(parameters.Q.Y, 48);

        // SSH format: M_E = 04 || X || Y (97 bytes)
        var blob = new byte[97];
        blob[0] = 0x04; // Uncompressed point marker
        x.CopyTo(blob.AsSpan(1, 48));
        y.CopyTo(blob.AsSpan(49, 48));

        return blob;
    }

    public byte[] DeriveSharedSecret(ReadOnlySpan<byte> peerExchangeValue)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp384));

        if (_ecdh == null)
            throw new InvalidOperationException("Must call GenerateExchangeValue first");

        // Parse peer's ECDH public value (97 bytes: 04 || X || Y)
        if (peerExchangeValue.Length != 97 || peerExchangeValue[0] != 0x04)
            throw new ArgumentException("Invalid peer public key format");

        var peerX = peerExchangeValue.Slice(1, 48).ToArray();
        var peerY = peerExchangeValue.Slice(49, 48).ToArray();

        // Import peer's public key parameters
        var peerParams = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP384,
            Q = new ECPoint
            {
                X = peerX,
                Y = peerY
            }
        };

        using var peerEcdh = ECDiffieHellman.Create(peerParams);
        var sharedSecret = _ecdh.DeriveRawSecretAgreement(peerEcdh.PublicKey);

        // Validate: reject shared secret if all zeros
        bool allZero = true;
        foreach (var b in sharedSecret)
        {
            if (b != 0) { allZero = false; break; }
        }
        if (allZero)
            throw new CryptographicException("Shared secret is zero");

        // SSH uses MPINT format for shared secret
        // .NET returns big-endian, BigInteger expects little-endian here
        Array.Reverse(sharedSecret);

        return SshBinaryHelpers.EncodeMpInt(new BigInteger(sharedSecret, isUnsigned: true));
    }

    public byte[] ComputeExchangeHash(ExchangeHashData data)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp384));

        // ECDH uses SHA-384, same data fields as RFC 5656 Section 4
        using var hash = IncrementalHash.CreateHash(new HashAlgorithmName("SHA384"));

        SshBinaryHelpers.WriteString(hash, data.ClientVersion);
        SshBinaryHelpers.WriteString(hash, data.ServerVersion);
        SshBinaryHelpers.WriteString(hash, data.ClientKexInit);
        SshBinaryHelpers.WriteString(hash, data.ServerKexInit);
        SshBinaryHelpers.WriteString(hash, data.HostKey);
        SshBinaryHelpers.WriteString(hash, data.ClientExchangeValue);
        SshBinaryHelpers.WriteString(hash, data.ServerExchangeValue);
        SshBinaryHelpers.WriteMpIntBytes(hash, data.SharedSecret);

        return hash.GetHashAndReset();
    }

    public byte[] ComputeHash(ReadOnlySpan<byte> data)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdhSha2Nistp384));

        using var sha384 = SHA384.Create();
        return sha384.ComputeHash(data.ToArray());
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

    /// <summary>
    /// Ensures the coordinate is exactly the specified length, padding with leading zeros if needed.
    /// </summary>
    private static byte[] EnsureLength(byte[] value, int targetLength)
    {
        if (value.Length == targetLength)
            return value;

        if (value.Length > targetLength)
        {
            // Value is too large - this shouldn't happen with proper curve parameters
            var trimmed = 0;
            while (trimmed < value.Length - targetLength && value[trimmed] == 0)
                trimmed++;

            if (value.Length - trimmed != targetLength)
                throw new CryptographicException($"Value too large for target length");

            return value.AsSpan(trimmed, targetLength).ToArray();
        }

        // Pad with leading zeros
        var result = new byte[targetLength];
        value.CopyTo(result.AsSpan(targetLength - value.Length));
        return result;
    }
}
