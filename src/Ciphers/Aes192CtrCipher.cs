using System.Security.Cryptography;
using ZaltaBex.Cryptography;

namespace ZaltaBex.Ciphers;

/// <summary>
/// AES-192-CTR cipher implementation
/// </summary>
public sealed class Aes192CtrCipher : ICipherAlgorithm, IDisposable
{
    public const string AlgorithmName = "aes192-ctr";

    private readonly AesCtrCore _core;
    private bool _disposed;

    /// <summary>
    /// Creates AES-192-CTR instance
    /// </summary>
    public Aes192CtrCipher(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv)
    {
        if (key.Length != 24)
            throw new ArgumentException("Key must be 24 bytes for AES-192", nameof(key));
        if (iv.Length != 16)
            throw new ArgumentException("IV must be 16 bytes", nameof(iv));

        _core = new AesCtrCore(key, iv);
    }

    /// <summary>
    /// Algorithm name
    /// </summary>
    public string Name => AlgorithmName;

    /// <summary>
    /// Block size for alignment
    /// </summary>
    public int BlockSize => 16;

    /// <summary>
    /// Whether this is an AEAD cipher
    /// </summary>
    public bool IsAead => false;

    /// <summary>
    /// AEAD tag size, 0 for non-AEAD
    /// </summary>
    public int TagSize => 0;

    /// <summary>
    /// Stream encryption/decryption
    /// </summary>
    public void Transform(ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(Aes192CtrCipher));

        _core.Transform(input, output);
    }

    /// <summary>
    /// Not supported for AES-CTR (non-AEAD cipher)
    /// </summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        throw new NotSupportedException("AES-CTR is not an AEAD cipher. Use Transform() instead.");
    }

    /// <summary>
    /// Not supported for AES-CTR (non-AEAD cipher)
    /// </summary>
    public bool Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        throw new NotSupportedException("AES-CTR is not an AEAD cipher. Use Transform() instead.");
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _core?.Dispose();
    }
}
