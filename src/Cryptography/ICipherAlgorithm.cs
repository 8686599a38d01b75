namespace ZaltaBex.Cryptography;

/// <summary>
/// A packet cipher: a stream/block cipher (<see cref="Transform"/>) or an AEAD cipher (<see cref="Encrypt"/>/<see cref="Decrypt"/>).
/// </summary>
public interface ICipherAlgorithm : IDisposable
{
    /// <summary>SSH algorithm name.</summary>
    string Name { get; }

    /// <summary>Block size used for packet padding.</summary>
    int BlockSize { get; }

    /// <summary>True for authenticated (AEAD) ciphers, which need no separate MAC.</summary>
    bool IsAead { get; }

    /// <summary>Authentication tag size in bytes (0 for non-AEAD ciphers).</summary>
    int TagSize { get; }

    /// <summary>Encrypts or decrypts <paramref name="input"/> into <paramref name="output"/> (non-AEAD ciphers).</summary>
    void Transform(ReadOnlySpan<byte> input, Span<byte> output);

    /// <summary>AEAD encryption: writes the ciphertext and the authentication tag.</summary>
    void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default);

    /// <summary>AEAD decryption: returns false when the tag does not authenticate the data.</summary>
    bool Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default);
}
