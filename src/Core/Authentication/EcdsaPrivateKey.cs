using System;
using System.Numerics;
using System.Security.Cryptography;
using ZaltaBex.Authentication;
using ZaltaBex.Primitives;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// ECDSA private key implementation for SSH authentication.
/// Supports ECDSA with NIST curves.
/// </summary>
public sealed class EcdsaPrivateKey : SshPrivateKey
{
    private ECDsa? _ecdsa;
    private readonly string _curveName;
    private readonly string _algorithm;
    private readonly int _coordinateSize;
    private readonly HashAlgorithmName _hashAlgorithm;
    private bool _disposed;

    public override string Algorithm => _algorithm;

    /// <summary>
    /// Creates a new ECDSA private key from an existing ECDsa instance.
    /// </summary>
    /// <param name="ecdsa">ECDsa instance with private key.</param>
    /// <param name="curveName">Curve name (nistp256, nistp384, or nistp521).</param>
    public EcdsaPrivateKey(ECDsa ecdsa, string curveName)
    {
        _ecdsa = ecdsa ?? throw new ArgumentNullException(nameof(ecdsa));

        // Validate that this is a private key, not a public key
        try
        {
            var testParams = ecdsa.ExportParameters(includePrivateParameters: true);
            if (testParams.D == null)
                throw new ArgumentException("ECDsa instance does not contain a private key", nameof(ecdsa));
        }
        catch
        {
            throw new ArgumentException("ECDsa instance does not contain a private key", nameof(ecdsa));
        }

        _curveName = curveName ?? throw new ArgumentNullException(nameof(curveName));

        // Map curve names to SSH algorithm names and sizes
        switch (_curveName)
        {
            case "nistp256":
                _algorithm = "ecdsa-sha2-nistp256";
                _coordinateSize = 32;
                _hashAlgorithm = HashAlgorithmName.SHA256;
                break;
            case "nistp384":
                _algorithm = "ecdsa-sha2-nistp384";
                _coordinateSize = 48;
                _hashAlgorithm = HashAlgorithmName.SHA384;
                break;
            case "nistp521":
                _algorithm = "ecdsa-sha2-nistp521";
                _coordinateSize = 66;
                _hashAlgorithm = HashAlgorithmName.SHA512;
                break;
            default:
                throw new ArgumentException($"Unsupported curve: {curveName}", nameof(curveName));
        }
    }

    /// <summary>
    /// Gets the public key blob in SSH format.
    /// </summary>
    public override byte[] GetPublicKeyBlob()
    {
        ThrowIfDisposed();

        var parameters = _ecdsa!.ExportParameters(false);
        if (parameters.Q.X == null || parameters.Q.Y == null)
            throw new InvalidOperationException("Public key parameters not available");

        // Format the public point Q as 0x04 || X || Y
        var point = new byte[1 + _coordinateSize * 2];
        point[0] = 0x04; // Uncompressed point format

        // Pad X and Y to proper length
        var xOffset = 1 + (_coordinateSize - parameters.Q.X.Length);
        var yOffset = 1 + _coordinateSize + (_coordinateSize - parameters.Q.Y.Length);

        Array.Copy(parameters.Q.X, 0, point, xOffset, parameters.Q.X.Length);
        Array.Copy(parameters.Q.Y, 0, point, yOffset, parameters.Q.Y.Length);

        // SSH public key format: algorithm || curve || point
        var blob = new byte[4 + _algorithm.Length + 4 + _curveName.Length + 4 + point.Length];
        var writer = new SshDataWriter(blob);
        writer.WriteString(_algorithm);
        writer.WriteString(_curveName);
        writer.WriteString(point);

        return blob[..writer.BytesWritten];
    }

    /// <summary>
    /// Signs the provided data.
    /// </summary>
    public override byte[] Sign(ReadOnlySpan<byte> data, string? signatureAlgorithm = null)
    {
        ThrowIfDisposed();

        // Create signature
        var signature = _ecdsa!.SignData(data.ToArray(), _hashAlgorithm);

        // .NET returns IEEE P1363 format (r || s concatenated), need to convert to SSH mpints
        // First, split into r and s
        var r = new byte[_coordinateSize];
        var s = new byte[_coordinateSize];

        Array.Copy(signature, 0, r, 0, _coordinateSize);
        Array.Copy(signature, _coordinateSize, s, 0, _coordinateSize);

        // Convert to mpint format (remove leading zeros, add padding if needed)
        var rBigInt = new BigInteger(r, isUnsigned: true, isBigEndian: true);
        var sBigInt = new BigInteger(s, isUnsigned: true, isBigEndian: true);

        // Encode as SSH signature format
        var signatureBlob = new byte[512]; // Big enough for mpint encoding
        var blobWriter = new SshDataWriter(signatureBlob);
        blobWriter.WriteMpInt(rBigInt);
        blobWriter.WriteMpInt(sBigInt);
        var mpintSignature = signatureBlob[..blobWriter.BytesWritten];

        // Final SSH signature: algorithm || mpint(r) || mpint(s)
        var finalBlob = new byte[4 + _algorithm.Length + 4 + mpintSignature.Length];
        var writer = new SshDataWriter(finalBlob);
        writer.WriteString(_algorithm);
        writer.WriteString(mpintSignature);

        return finalBlob[..writer.BytesWritten];
    }

    public override void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _ecdsa?.Dispose();
        _ecdsa = null;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EcdsaPrivateKey));
    }
}
