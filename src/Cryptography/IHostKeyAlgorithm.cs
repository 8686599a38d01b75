namespace ZaltaBex.Cryptography;

/// <summary>
/// A server host key algorithm: loads the server's public key and verifies its signature over the exchange hash.
/// </summary>
public interface IHostKeyAlgorithm : IDisposable
{
    /// <summary>SSH algorithm name.</summary>
    string Name { get; }

    /// <summary>Loads the public key from an SSH public key blob.</summary>
    void LoadPublicKey(ReadOnlySpan<byte> keyBlob);

    /// <summary>Returns the fingerprint of the loaded public key.</summary>
    string GetFingerprint(FingerprintType type = FingerprintType.Sha256);

    /// <summary>Verifies an SSH signature blob over <paramref name="data"/>.</summary>
    bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature);
}
