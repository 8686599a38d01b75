/*
 * Holds one NIST P-521 ECDSA key, loaded either from an SSH public key blob or from PKCS#8 or SEC1
 * private key data. It writes the public key back out as an SSH blob, and signs and verifies with
 * SHA-512. Signing and verifying convert between the fixed 66-byte r and s values used by .NET and
 * the SSH pair of mpints. Each load replaces the key held in _ecdsa. One of the load methods must
 * run before any other member, and Sign also needs a private key.
 */
using System.Numerics;
using System.Security.Cryptography;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.HostKeys;

/// <summary>
/// ECDSA host key algorithm using NIST P-521 curve (SHA-512).
/// Built on BCL's ECDsa (Windows CNG/macOS Security/Linux OpenSSL backing).
/// Algorithm name: ecdsa-sha2-nistp521
/// </summary>
public sealed class EcdsaNistp521HostKey : IHostKeyAlgorithm
{
    /// <summary>
    /// Null before any load and after Dispose; every method that uses the key checks for that
    /// first.
    /// </summary>
    private ECDsa? _ecdsa;
    /// <summary>
    /// LoadPublicKey clears this, and LoadPrivateKey sets it only after an import succeeds.
    /// </summary>
    private bool _hasPrivateKey;

    public string Name => "ecdsa-sha2-nistp521";
    public bool HasPrivateKey => _hasPrivateKey;

    public void LoadPublicKey(ReadOnlySpan<byte> keyBlob)
    {
        // The blob holds three length-prefixed strings in order: the key type, the curve name, and
        // the point Q.
        var reader = new SshDataReader(keyBlob);
        var keyType = reader.ReadString();

        if (keyType != "ecdsa-sha2-nistp521")
            throw new ArgumentException($"Invalid key type: {keyType}, expected ecdsa-sha2-nistp521");

        var curveName = reader.ReadString();
        if (curveName != "nistp521")
            throw new ArgumentException($"Invalid curve: {curveName}, expected nistp521");

        var qBytes = reader.ReadStringAsSpan();

        // Q is uncompressed point: 04 || X (66 bytes) || Y (66 bytes)
        if (qBytes.Length != 133) // 1 + 66 + 66
            throw new ArgumentException($"Invalid public key point length: {qBytes.Length}");

        if (qBytes[0] != 0x04)
            throw new ArgumentException("Only uncompressed EC points are supported");

        // X starts at offset 1, just after the 0x04 marker, and Y starts at 1 + 66 = 67.
        var x = qBytes.Slice(1, 66).ToArray();
        var y = qBytes.Slice(67, 66).ToArray();

        // The earlier key is released before a new instance replaces it.
        _ecdsa?.Dispose();
        _ecdsa = ECDsa.Create();

        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP521,
            Q = new ECPoint { X = x, Y = y }
        };

        _ecdsa.ImportParameters(parameters);
        _hasPrivateKey = false;
    }

    /// <summary>
    /// Tries PKCS#8 first, in its encrypted form only when a passphrase is given. If that fails, it
    /// tries SEC1 ECPrivateKey, which ignores the passphrase.
    /// </summary>
    public void LoadPrivateKey(ReadOnlySpan<byte> privateKeyData, string? passphrase = null)
    {
        _ecdsa?.Dispose();
        _ecdsa = ECDsa.Create();

        // Try PKCS#8 format first
        try
        {
            if (passphrase != null)
            {
                _ecdsa.ImportEncryptedPkcs8PrivateKey(passphrase, privateKeyData, out _);
            }
            else
            {
                _ecdsa.ImportPkcs8PrivateKey(privateKeyData, out _);
            }
            _hasPrivateKey = true;
        }
        catch
        {
            // Try ECPrivateKey format (SEC1)
            try
            {
                _ecdsa.ImportECPrivateKey(privateKeyData, out _);
                _hasPrivateKey = true;
            }
            catch
            {
                throw new ArgumentException("Unable to parse private key data");
            }
        }
    }

    public byte[] GetPublicKeyBlob()
    {
        if (_ecdsa == null)
            throw new InvalidOperationException("No key loaded");

        // Exports only the public point, so this works whether the key came from public or private
        // data.
        var parameters = _ecdsa.ExportParameters(false);

        if (parameters.Q.X == null || parameters.Q.Y == null)
            throw new InvalidOperationException("Public key parameters not available");

        // Build uncompressed point: 04 || X (66 bytes) || Y (66 bytes)
        var qBytes = new byte[1 + 66 + 66];
        qBytes[0] = 0x04;
        // X and Y go to offsets 1 and 67, the same layout LoadPublicKey reads.
        parameters.Q.X.CopyTo(qBytes, 1);
        parameters.Q.Y.CopyTo(qBytes, 67);

        // 4 + 19 for the type name, 4 + 8 for "nistp521", and 4 + 133 for the point, which gives
        // 172 bytes.
        Span<byte> buffer = stackalloc byte[4 + 19 + 4 + 8 + 4 + qBytes.Length];
        var writer = new SshDataWriter(buffer);
        writer.WriteString("ecdsa-sha2-nistp521");
        writer.WriteString("nistp521");
        writer.WriteString(qBytes);

        return writer.ToArray();
    }

    public bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (_ecdsa == null)
            throw new InvalidOperationException("No key loaded");

        // Parse SSH signature blob: string "ecdsa-sha2-nistp521", string(mpint r || mpint s)
        var reader = new SshDataReader(signature);
        var sigType = reader.ReadString();

        if (sigType != "ecdsa-sha2-nistp521")
            throw new ArgumentException($"Invalid signature key type: {sigType}");

        var sigBlob = reader.ReadStringAsSpan();

        // Parse mpint r and s, then reconstruct raw (r || s) fixed-size format
        var sigReader = new SshDataReader(sigBlob);
        // An mpint drops leading zero bytes and adds a zero byte when the top bit is set, so its
        // length varies. The unsigned conversion and the padding below bring each value back to 66
        // bytes. For example, a 65-byte r is copied into rFixed starting at offset 1.
        var rMp = sigReader.ReadMpInt();
        var sMp = sigReader.ReadMpInt();

        // Convert to unsigned big-endian bytes
        // We need to produce exactly 66 bytes: 528 bits for P-521 coordinate
        var rUnsigned = rMp.ToByteArray(isUnsigned: true, isBigEndian: true);
        var sUnsigned = sMp.ToByteArray(isUnsigned: true, isBigEndian: true);

        var rFixed = new byte[66];
        var sFixed = new byte[66];

        // Pad with leading zeros or trim if needed
        if (rUnsigned.Length <= 66)
            Array.Copy(rUnsigned, 0, rFixed, 66 - rUnsigned.Length, rUnsigned.Length);
        else
            Array.Copy(rUnsigned, rUnsigned.Length - 66, rFixed, 0, 66);

        // s is normalised the same way as r.
        if (sUnsigned.Length <= 66)
            Array.Copy(sUnsigned, 0, sFixed, 66 - sUnsigned.Length, sUnsigned.Length);
        else
            Array.Copy(sUnsigned, sUnsigned.Length - 66, sFixed, 0, 66);

        // VerifyData expects this fixed-width r || s form by default.
        var rawSig = new byte[132]; // 66 + 66
        Array.Copy(rFixed, 0, rawSig, 0, 66);
        Array.Copy(sFixed, 0, rawSig, 66, 66);

        // VerifyData hashes data with SHA-512 itself and returns false when the signature does not
        // match.
        return _ecdsa.VerifyData(data, rawSig, HashAlgorithmName.SHA512);
    }

    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        if (_ecdsa == null)
            throw new InvalidOperationException("No key loaded");

        if (!_hasPrivateKey)
            throw new InvalidOperationException("Private key not loaded");

        // By default SignData returns a fixed-width r || s of 132 bytes, which is split at offset
        // 66 below.
        var rawSignature = _ecdsa.SignData(data.ToArray(), HashAlgorithmName.SHA512);

        // Split into r and s (each 66 bytes for P-521)
        var rBytes = new byte[66];
        var sBytes = new byte[66];
        Array.Copy(rawSignature, 0, rBytes, 0, 66);
        Array.Copy(rawSignature, 66, sBytes, 0, 66);

        // Convert to BigInteger (unsigned, big-endian)
        var r = new BigInteger(rBytes, isUnsigned: true, isBigEndian: true);
        var s = new BigInteger(sBytes, isUnsigned: true, isBigEndian: true);

        // Build signature blob
        Span<byte> sigBlobBuf = stackalloc byte[256];
        var sigWriter = new SshDataWriter(sigBlobBuf);
        sigWriter.WriteMpInt(r);
        sigWriter.WriteMpInt(s);
        // An SSH mpint of a 66-byte value takes at most 4 + 67 bytes, so two of them fit in the
        // 256-byte buffer.
        var sigBlob = sigWriter.ToArray();

        // Full signature
        Span<byte> fullBuffer = stackalloc byte[4 + 19 + 4 + sigBlob.Length];
        var writer = new SshDataWriter(fullBuffer);
        // Matches the layout VerifySignature parses: the type name, then a string that wraps the
        // mpint pair.
        writer.WriteString("ecdsa-sha2-nistp521");
        writer.WriteString(sigBlob);

        return writer.ToArray();
    }

    public string GetFingerprint(FingerprintType type = FingerprintType.SHA256)
    {
        // Both fingerprints hash the SSH public key blob, so a key gives the same result whether
        // it was loaded from public or private data.
        var blob = GetPublicKeyBlob();

        if (type == FingerprintType.SHA256)
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(blob);
            // The 32-byte hash encodes to 44 base64 characters; trimming one '=' leaves 43.
            return "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
        }
        else
        {
            using var md5 = MD5.Create();
            var hash = md5.ComputeHash(blob);
            // Any type other than SHA256 gives MD5 as lowercase hex pairs joined by colons; 16
            // bytes give 47 characters.
            return string.Join(":", hash.Select(b => b.ToString("x2")));
        }
    }

    public void Dispose()
    {
        // After this call, a later load creates a new key, so the instance can be used again.
        _ecdsa?.Dispose();
        _ecdsa = null;
        _hasPrivateKey = false;
    }
}
