/*
 * Two nearly identical classes wrap a .NET RSA object for SSH host keys and differ only in the
 * hash (SHA-256 or SHA-512) and in the algorithm name they expect and write in signatures. Either
 * class reads a public key from an "ssh-rsa" blob holding exponent and modulus mpints, or a
 * private key from PKCS#8 (optionally encrypted) or PKCS#1 data. It can rebuild the blob from
 * whatever RSA object is loaded. Signatures use PKCS#1 v1.5 padding and are framed as a name
 * string followed by a signature string. Every load disposes and replaces the RSA field, and a
 * separate flag tells Sign whether signing is allowed.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.HostKeys;

/// <summary>
/// RSA host key implementation with SHA-256 signature algorithm.
/// </summary>
public sealed class RsaSha256HostKey : IHostKeyAlgorithm
{
    private RSA? _rsa;
    /// <summary>
    /// The RSA object alone does not show whether private parameters are present, so this flag
    /// gates Sign. LoadPublicKey and Dispose clear it, and a successful private import sets it.
    /// </summary>
    private bool _hasPrivateKey;

    /// <summary>
    /// This is a signature algorithm name, while the key blob read and written here is typed
    /// "ssh-rsa", so one blob serves both RSA classes.
    /// </summary>
    public string Name => "rsa-sha2-256";

    public bool HasPrivateKey => _hasPrivateKey;

    public void LoadPublicKey(ReadOnlySpan<byte> keyBlob)
    {
        var reader = new SshDataReader(keyBlob);

        // Read algorithm name
        var algorithmName = reader.ReadString();
        if (algorithmName != "ssh-rsa")
            throw new ArgumentException($"Invalid key type: {algorithmName}, expected ssh-rsa");

        // Read exponent (e)
        var exponent = reader.ReadMpInt();

        // Read modulus (n)
        var modulus = reader.ReadMpInt();

        // Create RSA instance
        _rsa?.Dispose();
        _rsa = RSA.Create();

        // ToByteArray(true, true) gives unsigned big-endian bytes, dropping the 0x00 sign byte an
        // mpint carries when the top bit is set, which is the form RSAParameters takes. For
        // example, exponent 65537 becomes 01 00 01.
        var parameters = new RSAParameters
        {
            Exponent = exponent.ToByteArray(true, true),
            Modulus = modulus.ToByteArray(true, true)
        };

        _rsa.ImportParameters(parameters);
        _hasPrivateKey = false;
    }

    public void LoadPrivateKey(ReadOnlySpan<byte> privateKeyData, string? passphrase = null)
    {
        _rsa?.Dispose();
        _rsa = RSA.Create();

        try
        {
            if (passphrase != null)
            {
                // With a passphrase, the first attempt is encrypted PKCS#8; without one, it is
                // plain PKCS#8.
                _rsa.ImportEncryptedPkcs8PrivateKey(passphrase, privateKeyData, out _);
            }
            else
            {
                _rsa.ImportPkcs8PrivateKey(privateKeyData, out _);
            }

            _hasPrivateKey = true;
        }
        catch
        {
            // Try other formats or throw
            try
            {
                // If the PKCS#8 import throws for any reason, the same bytes are retried as a
                // PKCS#1 RSAPrivateKey, which takes no passphrase. A second failure becomes a
                // single ArgumentException, and the inner exception is not kept.
                _rsa.ImportRSAPrivateKey(privateKeyData, out _);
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
        if (_rsa == null)
            throw new InvalidOperationException("No key loaded");

        // Only public parameters are exported, so the blob comes out the same whether a public or
        // a private key was loaded.
        var parameters = _rsa.ExportParameters(false);
        var exponent = new BigInteger(parameters.Exponent!, isUnsigned: true, isBigEndian: true);
        var modulus = new BigInteger(parameters.Modulus!, isUnsigned: true, isBigEndian: true);

        // Write SSH format: string "ssh-rsa", mpint exponent, mpint modulus
        var exponentBytes = exponent.ToByteArray(true, true);
        var modulusBytes = modulus.ToByteArray(true, true);

        // Each mpint gets one byte beyond its unsigned length for a possible 0x00 sign byte, and
        // ToArray later returns only what was written. For exponent 65537 and a 2048-bit modulus
        // with its top bit set, 280 bytes are allocated and 279 are used, because the exponent
        // needs no sign byte.
        var blob = new byte[4 + 7 + 4 + exponentBytes.Length + 1 + 4 + modulusBytes.Length + 1]; // "ssh-rsa"(7) + mpint sizes incl. sign byte
        var writer = new SshDataWriter(blob);

        writer.WriteString("ssh-rsa");
        writer.WriteMpInt(exponent);
        writer.WriteMpInt(modulus);

        return writer.ToArray();
    }

    public bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (_rsa == null)
            throw new InvalidOperationException("No key loaded");

        // Parse SSH signature format: string "rsa-sha2-256", string signature
        var reader = new SshDataReader(signature);
        var sigAlgorithm = reader.ReadString();

        if (sigAlgorithm != "rsa-sha2-256")
            throw new ArgumentException($"Invalid signature algorithm: {sigAlgorithm}");

        var sigData = reader.ReadStringAsSpan();

        // A name other than "rsa-sha2-256" throws rather than returning false, so the caller must
        // pick the class matching the signature's algorithm. A mismatching signature itself just
        // gives false.
        return _rsa.VerifyData(data, sigData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        if (_rsa == null)
            throw new InvalidOperationException("No key loaded");
        if (!_hasPrivateKey)
            throw new InvalidOperationException("Private key not loaded");

        // SignData is called with an array here, so the span is copied first.
        var signature = _rsa.SignData(data.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Write SSH format: string "rsa-sha2-256", string signature
        var blob = new byte[4 + 12 + 4 + signature.Length]; // "rsa-sha2-256"(12) + string length
        // The buffer is sized for two length prefixes, the 12-byte name and the signature. A
        // 2048-bit key gives a 256-byte signature and a 276-byte result.
        var writer = new SshDataWriter(blob);

        writer.WriteString("rsa-sha2-256");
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
            // Both fingerprint forms hash the rebuilt blob: unpadded Base64 of SHA-256 with a
            // "SHA256:" prefix, or colon-separated lowercase MD5 hex.
            return "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
        }
        else
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(publicKeyBlob);
            return string.Join(":", hash.Select(b => b.ToString("x2")));
        }
    }

    public void Dispose()
    {
        _rsa?.Dispose();
        _rsa = null;
        // After disposal the instance can still be reused, because each later load creates a fresh
        // RSA object.
        _hasPrivateKey = false;
    }
}

/// <summary>
/// RSA host key implementation with SHA-512 signature algorithm.
/// </summary>
public sealed class RsaSha512HostKey : IHostKeyAlgorithm
{
    private RSA? _rsa;
    /// <summary>
    /// This flag gates Sign in the same way as in the SHA-256 class: private imports set it, and
    /// LoadPublicKey and Dispose clear it.
    /// </summary>
    private bool _hasPrivateKey;

    public string Name => "rsa-sha2-512";

    public bool HasPrivateKey => _hasPrivateKey;

    public void LoadPublicKey(ReadOnlySpan<byte> keyBlob)
    {
        var reader = new SshDataReader(keyBlob);

        // Read algorithm name
        var algorithmName = reader.ReadString();
        // The key blob type is still "ssh-rsa"; only the signature name differs from the SHA-256
        // class.
        if (algorithmName != "ssh-rsa")
            throw new ArgumentException($"Invalid key type: {algorithmName}, expected ssh-rsa");

        // Read exponent (e)
        var exponent = reader.ReadMpInt();

        // Read modulus (n)
        var modulus = reader.ReadMpInt();

        // Create RSA instance
        _rsa?.Dispose();
        _rsa = RSA.Create();

        var parameters = new RSAParameters
        {
            Exponent = exponent.ToByteArray(true, true),
            Modulus = modulus.ToByteArray(true, true)
        };

        _rsa.ImportParameters(parameters);
        _hasPrivateKey = false;
    }

    public void LoadPrivateKey(ReadOnlySpan<byte> privateKeyData, string? passphrase = null)
    {
        _rsa?.Dispose();
        _rsa = RSA.Create();

        try
        {
            if (passphrase != null)
            {
                _rsa.ImportEncryptedPkcs8PrivateKey(passphrase, privateKeyData, out _);
            }
            else
            {
                _rsa.ImportPkcs8PrivateKey(privateKeyData, out _);
            }

            _hasPrivateKey = true;
        }
        catch
        {
            try
            {
                // This is the PKCS#1 fallback, which again ignores the passphrase and throws
                // ArgumentException if it also fails.
                _rsa.ImportRSAPrivateKey(privateKeyData, out _);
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
        if (_rsa == null)
            throw new InvalidOperationException("No key loaded");

        var parameters = _rsa.ExportParameters(false);
        var exponent = new BigInteger(parameters.Exponent!, isUnsigned: true, isBigEndian: true);
        var modulus = new BigInteger(parameters.Modulus!, isUnsigned: true, isBigEndian: true);

        var exponentBytes = exponent.ToByteArray(true, true);
        var modulusBytes = modulus.ToByteArray(true, true);

        // This uses the same worst-case sizing as the SHA-256 class, with one spare byte per mpint
        // for a sign byte; ToArray trims the result.
        var blob = new byte[4 + 7 + 4 + exponentBytes.Length + 1 + 4 + modulusBytes.Length + 1];
        var writer = new SshDataWriter(blob);

        writer.WriteString("ssh-rsa");
        writer.WriteMpInt(exponent);
        writer.WriteMpInt(modulus);

        return writer.ToArray();
    }

    public bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (_rsa == null)
            throw new InvalidOperationException("No key loaded");

        var reader = new SshDataReader(signature);
        var sigAlgorithm = reader.ReadString();

        // Only "rsa-sha2-512" is accepted, so an "rsa-sha2-256" signature made with this same key
        // must be checked through RsaSha256HostKey.
        if (sigAlgorithm != "rsa-sha2-512")
            throw new ArgumentException($"Invalid signature algorithm: {sigAlgorithm}");

        var sigData = reader.ReadStringAsSpan();

        return _rsa.VerifyData(data, sigData, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }

    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        if (_rsa == null)
            throw new InvalidOperationException("No key loaded");
        if (!_hasPrivateKey)
            throw new InvalidOperationException("Private key not loaded");

        // With SHA-512, the PKCS#1 signature is still as long as the modulus, so the buffer below
        // has the same size as in the SHA-256 class.
        var signature = _rsa.SignData(data.ToArray(), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);

        var blob = new byte[4 + 12 + 4 + signature.Length]; // "rsa-sha2-512"(12) + string length
        var writer = new SshDataWriter(blob);

        writer.WriteString("rsa-sha2-512");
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
            return "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
        }
        else
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(publicKeyBlob);
            return string.Join(":", hash.Select(b => b.ToString("x2")));
        }
    }

    public void Dispose()
    {
        _rsa?.Dispose();
        _rsa = null;
        _hasPrivateKey = false;
    }
}
