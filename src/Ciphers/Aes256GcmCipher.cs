using System.Security.Cryptography;
using ZaltaBex.Cryptography;

namespace ZaltaBex.Ciphers;

/// <summary>
/// AES-256-GCM cipher implementation
/// </summary>
public sealed class Aes256GcmCipher : ICipherAlgorithm, IDisposable
{
    public const string AlgorithmName = "aes256-gcm@openssh.com";
    public const int TagSize = 16;

    private readonly AesGcm _aesGcm;
    private bool _disposed;

    /// <summary>
    /// Creates AES-256-GCM instance
    /// </summary>
    public Aes256GcmCipher(ReadOnlySpan<byte> key)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must be 32 bytes for AES-256", nameof(key));

        _aesGcm = new AesGcm(key);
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
    public bool IsAead => true;

    /// <summary>
    /// AEAD tag size in bytes
    /// </summary>
    int ICipherAlgorithm.TagSize => TagSize;

    /// <summary>
    /// Not supported for AES-GCM (AEAD cipher)
    /// </summary>
    public void Transform(ReadOnlySpan<byte> input, Span<byte> output)
    {
        throw new NotSupportedException("AES-GCM is an AEAD cipher. Use Encrypt() or Decrypt() instead.");
    }

    /// <summary>
    /// AEAD encryption with authentication
    /// </summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(Aes256GcmCipher));

        if (tag.Length != TagSize)
            throw new ArgumentException($"Tag must be {TagSize} bytes", nameof(tag));

        _aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
    }

    /// <summary>
    /// AEAD decryption with authentication verification
    /// </summary>
    public bool Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(Aes256GcmCipher));

        if (tag.Length != TagSize)
            throw new ArgumentException($"Tag must be {TagSize} bytes", nameof(tag));

        try
        {
            _aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            return true; // Authentication successful
        }
        catch (CryptographicException)
        {
            // Authentication failed - tag doesn't match
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _aesGcm?.Dispose();
    }
}
