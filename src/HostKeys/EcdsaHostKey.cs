using System.Security.Cryptography;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.HostKeys;

/// <summary>
/// ECDSA host key (RFC 5656 §3) on a NIST curve, built on BCL's ECDsa; the derived classes fix the curve and hash.
/// </summary>
public abstract class EcdsaHostKey : IHostKeyAlgorithm
{
    private readonly string _curveName;
    private readonly ECCurve _curve;
    private readonly int _coordinateSize;
    private readonly HashAlgorithmName _hash;
    private ECDsa? _ecdsa;
    private byte[]? _publicKeyBlob;

    private protected EcdsaHostKey(string curveName, ECCurve curve, int coordinateSize, HashAlgorithmName hash)
    {
        _curveName = curveName;
        _curve = curve;
        _coordinateSize = coordinateSize;
        _hash = hash;
        Name = "ecdsa-sha2-" + curveName;
    }

    /// <summary>SSH algorithm name (ecdsa-sha2-[curve]).</summary>
    public string Name { get; }

    /// <summary>Loads the key from a blob: string name, string curve, string Q (04 || X || Y).</summary>
    public void LoadPublicKey(ReadOnlySpan<byte> keyBlob)
    {
        var reader = new SshDataReader(keyBlob);
        var keyType = reader.ReadString();
        if (keyType != Name)
            throw new ArgumentException($"Invalid key type: {keyType}, expected {Name}");

        var curveName = reader.ReadString();
        if (curveName != _curveName)
            throw new ArgumentException($"Invalid curve: {curveName}, expected {_curveName}");

        var q = reader.ReadStringAsSpan();
        if (q.Length != 1 + 2 * _coordinateSize || q[0] != 0x04)
            throw new ArgumentException("Invalid or compressed public key point");

        var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = _curve,
            Q = new ECPoint { X = q.Slice(1, _coordinateSize).ToArray(), Y = q.Slice(1 + _coordinateSize).ToArray() }
        });
        _ecdsa?.Dispose();
        _ecdsa = ecdsa;
        _publicKeyBlob = keyBlob.ToArray();
    }

    /// <summary>Returns the loaded public key blob.</summary>
    public byte[] GetPublicKeyBlob() => (byte[])(_publicKeyBlob ?? throw new InvalidOperationException("No key loaded")).Clone();

    /// <summary>Verifies a signature blob: string name, string(mpint r || mpint s).</summary>
    public bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (_ecdsa == null)
            throw new InvalidOperationException("No key loaded");

        var reader = new SshDataReader(signature);
        var sigType = reader.ReadString();
        if (sigType != Name)
            throw new ArgumentException($"Invalid signature key type: {sigType}");

        // Raw (IEEE P1363) form for ECDsa: r || s, each left-padded to the coordinate size
        var sigReader = new SshDataReader(reader.ReadStringAsSpan());
        var rawSig = new byte[2 * _coordinateSize];
        if (!CopyPadded(sigReader.ReadStringAsSpan(), rawSig.AsSpan(0, _coordinateSize))
            || !CopyPadded(sigReader.ReadStringAsSpan(), rawSig.AsSpan(_coordinateSize)))
            return false;

        return _ecdsa.VerifyData(data, rawSig, _hash);
    }

    /// <summary>Returns "SHA256:" + unpadded base64 of SHA-256, or colon-separated hex of MD5, of the key blob.</summary>
    public string GetFingerprint(FingerprintType type = FingerprintType.Sha256)
    {
        var blob = GetPublicKeyBlob();
        return type == FingerprintType.Sha256
            ? "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=')
            : string.Join(":", MD5.HashData(blob).Select(b => b.ToString("x2")));
    }

    /// <summary>Releases the key.</summary>
    public void Dispose()
    {
        _ecdsa?.Dispose();
        _ecdsa = null;
        _publicKeyBlob = null;
    }

    private static bool CopyPadded(ReadOnlySpan<byte> mpint, Span<byte> destination)
    {
        mpint = mpint.TrimStart((byte)0);
        if (mpint.Length > destination.Length)
            return false;
        mpint.CopyTo(destination[(destination.Length - mpint.Length)..]);
        return true;
    }
}
