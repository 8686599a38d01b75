namespace ZaltaBex.Cryptography;

/// <summary>
/// A key exchange method (RFC 4253 §8, RFC 5656 §4).
/// </summary>
public interface IKeyExchangeAlgorithm : IDisposable
{
    /// <summary>SSH algorithm name.</summary>
    string Name { get; }

    /// <summary>Generates the client's ephemeral key and returns the value sent to the server (e or Q_C).</summary>
    byte[] GenerateExchangeValue();

    /// <summary>Computes the shared secret K from the server's value, mpint-encoded.</summary>
    byte[] DeriveSharedSecret(ReadOnlySpan<byte> peerExchangeValue);

    /// <summary>Computes the exchange hash H.</summary>
    byte[] ComputeExchangeHash(ExchangeHashData data);

    /// <summary>Hashes data with the method's hash algorithm (used for key derivation).</summary>
    byte[] ComputeHash(ReadOnlySpan<byte> data);
}
