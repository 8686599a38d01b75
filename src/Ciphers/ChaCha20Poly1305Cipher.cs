using System.Buffers.Binary;
using System.Security.Cryptography;
using ZaltaBex.Cryptography;

namespace ZaltaBex.Ciphers;

/// <summary>
/// ChaCha20-Poly1305 AEAD cipher (RFC 8439)
/// </summary>
public sealed class ChaCha20Poly1305Cipher : ICipherAlgorithm, IDisposable
{
    public const string AlgorithmName = "chacha20-poly1305@openssh.com";
    public const int TagSize = 16;
    public const int KeySize = 64;

    private readonly byte[] _key1;
    private readonly byte[] _key2;
    private bool _disposed;

    /// <summary>
    /// Initializes ChaCha20-Poly1305 with 64-byte key (split into two 32-byte keys)
    /// </summary>
    /// <param name="key">64-byte key (K2 || K1)</param>
    public ChaCha20Poly1305Cipher(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeySize)
            throw new ArgumentException($"Key must be {KeySize} bytes", nameof(key));

        _key1 = new byte[32];
        _key2 = new byte[32];

        // OpenSSH uses the first half of the key for the payload and the second half for the packet length
        key.Slice(0, 32).CopyTo(_key2);
        key.Slice(32, 32).CopyTo(_key1);
    }

    /// <summary>
    /// OpenSSH algorithm identifier
    /// </summary>
    public string Name => AlgorithmName;

    /// <summary>
    /// Block size for packet alignment
    /// </summary>
    public int BlockSize => 8; // Must align with cipher block size for packet encryption

    /// <summary>
    /// This is an AEAD cipher
    /// </summary>
    public bool IsAead => true;

    /// <summary>
    /// Poly1305 tag is 16 bytes
    /// </summary>
    int ICipherAlgorithm.TagSize => TagSize;

    /// <summary>
    /// Not supported for AEAD cipher - use Encrypt/Decrypt instead
    /// </summary>
    public void Transform(ReadOnlySpan<byte> input, Span<byte> output)
    {
        throw new NotSupportedException("ChaCha20-Poly1305 is an AEAD cipher. Use Encrypt() or Decrypt() instead.");
    }

    /// <summary>
    /// Encrypts data with authenticated encryption
    /// </summary>
    /// <param name="nonce">8-byte packet sequence number or 12-byte nonce</param>
    /// <param name="plaintext">Input plaintext</param>
    /// <param name="ciphertext">Output ciphertext buffer</param>
    /// <param name="tag">Output authentication tag (16 bytes)</param>
    /// <param name="associatedData">Optional additional authenticated data</param>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ChaCha20Poly1305Cipher));

        if (tag.Length != TagSize)
            throw new ArgumentException($"Tag must be {TagSize} bytes", nameof(tag));

        if (ciphertext.Length < plaintext.Length)
            throw new ArgumentException("Ciphertext buffer too small", nameof(ciphertext));

        Span<byte> fullNonce = stackalloc byte[12];
        if (nonce.Length == 8)
        {
            // OpenSSH provides 8-byte packet sequence; prepend zeros
            nonce.CopyTo(fullNonce.Slice(4));
        }
        else if (nonce.Length == 12)
        {
            nonce.CopyTo(fullNonce);
        }
        else
        {
            throw new ArgumentException("Nonce must be 8 or 12 bytes", nameof(nonce));
        }

        Span<byte> polyKeyBlock = stackalloc byte[64];
        Span<byte> zeroBlock = stackalloc byte[64];
        zeroBlock.Clear();

        using (var polyKeyCipher = new ChaCha20(_key2, fullNonce, 0))
        {
            polyKeyCipher.Transform(zeroBlock, polyKeyBlock);
        }

        // Encrypt payload with K2 starting at block 1 after generating Poly1305 key
        using (var encryptor = new ChaCha20(_key2, fullNonce, counter: 1))
        {
            encryptor.Transform(plaintext, ciphertext);
        }

        // Compute authentication tag
        using (var poly1305 = new Poly1305(polyKeyBlock.Slice(0, 32)))
        {
            // Add AAD if provided
            if (!associatedData.IsEmpty)
            {
                poly1305.Update(associatedData);
            }

            // Add ciphertext
            poly1305.Update(ciphertext.Slice(0, plaintext.Length));

            // Finalize tag
            poly1305.Finalize(tag);

            // Clear sensitive data
            polyKeyBlock.Clear();
        }
    }

    /// <summary>
    /// Decrypts data with authenticated decryption
    /// </summary>
    /// <param name="nonce">8-byte packet sequence number or 12-byte nonce</param>
    /// <param name="ciphertext">Input ciphertext</param>
    /// <param name="tag">Authentication tag to verify</param>
    /// <param name="plaintext">Output plaintext buffer</param>
    /// <param name="associatedData">Optional additional authenticated data</param>
    /// <returns>True if authentication succeeded, false otherwise</returns>
    public bool Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ChaCha20Poly1305Cipher));

        if (tag.Length != TagSize)
            throw new ArgumentException($"Tag must be {TagSize} bytes", nameof(tag));

        if (plaintext.Length < ciphertext.Length)
            throw new ArgumentException("Plaintext buffer too small", nameof(plaintext));

        Span<byte> fullNonce = stackalloc byte[12];
        if (nonce.Length == 8)
        {
            nonce.CopyTo(fullNonce.Slice(4));
        }
        else if (nonce.Length == 12)
        {
            nonce.CopyTo(fullNonce);
        }
        else
        {
            throw new ArgumentException("Nonce must be 8 or 12 bytes", nameof(nonce));
        }

        Span<byte> polyKeyBlock = stackalloc byte[64];
        Span<byte> zeroBlock = stackalloc byte[64];
        zeroBlock.Clear();

        // First verify authentication using K2 at block 0
        using (var polyKeyCipher = new ChaCha20(_key2, fullNonce, 0))
        {
            polyKeyCipher.Transform(zeroBlock, polyKeyBlock);

            using (var poly1305 = new Poly1305(polyKeyBlock.Slice(0, 32)))
            {
                if (!associatedData.IsEmpty)
                {
                    poly1305.Update(associatedData);
                }

                poly1305.Update(ciphertext);

                Span<byte> computedTag = stackalloc byte[TagSize];
                poly1305.Finalize(computedTag);

                bool authSuccess = ConstantTimeEquals(tag, computedTag);

                polyKeyBlock.Clear();
                computedTag.Clear();

                if (!authSuccess)
                {
                    return false;
                }
            }

            // Authentication succeeded, decrypt with K2 starting at block 1
            using (var decryptor = new ChaCha20(_key2, fullNonce, counter: 1))
            {
                decryptor.Transform(ciphertext, plaintext);
                return true;
            }
        }
    }

    /// <summary>
    /// Encrypts packet length with ChaCha20 (RFC 8439 compatible)
    /// </summary>
    public void EncryptLength(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> length, Span<byte> encryptedLength)
    {
        if (nonce.Length != 8)
            throw new ArgumentException("Nonce must be 8 bytes", nameof(nonce));

        if (length.Length != 4)
            throw new ArgumentException("Length must be 4 bytes", nameof(length));

        if (encryptedLength.Length < 4)
            throw new ArgumentException("Output buffer too small", nameof(encryptedLength));

        Span<byte> fullNonce = stackalloc byte[12];
        nonce.CopyTo(fullNonce.Slice(4));

        using (var lengthCipher = new ChaCha20(_key1, fullNonce, 0))
        {
            lengthCipher.Transform(length, encryptedLength.Slice(0, 4));
        }
    }

    /// <summary>
    /// Decrypts packet length with ChaCha20
    /// </summary>
    public void DecryptLength(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> encryptedLength, Span<byte> length)
    {
        if (nonce.Length != 8)
            throw new ArgumentException("Nonce must be 8 bytes", nameof(nonce));

        if (encryptedLength.Length != 4)
            throw new ArgumentException("Encrypted length must be 4 bytes", nameof(encryptedLength));

        if (length.Length < 4)
            throw new ArgumentException("Output buffer too small", nameof(length));

        Span<byte> fullNonce = stackalloc byte[12];
        nonce.CopyTo(fullNonce.Slice(4));

        using (var lengthCipher = new ChaCha20(_key1, fullNonce, 0))
        {
            lengthCipher.Transform(encryptedLength, length.Slice(0, 4));
        }
    }

    /// <summary>
    /// Constant-time comparison of byte spans
    /// </summary>
    private static bool ConstantTimeEquals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        if (a.Length != b.Length)
            return false;

        int result = 0;
        for (int i = 0; i < a.Length; i++)
        {
            result |= a[i] ^ b[i];
        }

        return result == 0;
    }

    /// <summary>
    /// Disposes and clears sensitive key material
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Clear key material
        if (_key1 != null) Array.Clear(_key1, 0, _key1.Length);
        if (_key2 != null) Array.Clear(_key2, 0, _key2.Length);
    }
}
