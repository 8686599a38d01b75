using System;
using System.Buffers;
using System.Security.Cryptography;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.Transport;

/// <summary>
/// Implements SSH key derivation algorithm per RFC 4253 Section 7.2.
/// This is a core component of SSH key exchange that derives cryptographic keys
/// from the shared secret.
/// </summary>
internal static class KeyDerivation
{
    /// <summary>
    /// Derives a key using RFC 4253 Section 7.2 key derivation algorithm.
    /// </summary>
    /// <param name="kex">Key exchange algorithm instance (provides the ComputeHash method).</param>
    /// <param name="sharedSecret">The shared secret from key exchange.</param>
    /// <param name="exchangeHash">The exchange hash (H) from key exchange.</param>
    /// <param name="sessionId">The session ID (first exchange hash).</param>
    /// <param name="keyType">The key type character ('A'-'F').</param>
    /// <param name="keyLength">The required key length in bytes.</param>
    /// <returns>The derived key of the specified length.</returns>
    public static byte[] DeriveKey(
        IKeyExchangeAlgorithm kex,
        ReadOnlySpan<byte> sharedSecret,
        ReadOnlySpan<byte> exchangeHash,
        ReadOnlySpan<byte> sessionId,
        char keyType,
        int keyLength)
    {
        if (kex == null)
        {
            throw new ArgumentNullException(nameof(kex));
        }

        if (keyLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keyLength));
        }

        if (keyType < 'A' || keyType > 'F')
        {
            throw new ArgumentOutOfRangeException(nameof(keyType));
        }

        var result = new byte[keyLength];
        var currentLength = 0;
        byte[]? previousOutput = null; // K_1 || ... || K_{n-1}: all previous block hashes

        while (currentLength < keyLength)
        {
            // RFC 4253 Section 7.2:
            // K_1 = HASH(K || H || X || session_id)              (for n = 1)
            // K_n = HASH(K || H || K_1 || ... || K_{n-1})        (for n > 1)

            // Calculate input size
            var inputSize = sharedSecret.Length + exchangeHash.Length;
            if (previousOutput != null)
            {
                inputSize += previousOutput.Length;
            }
            else
            {
                inputSize += 1 + sessionId.Length;
            }

            var combined = ArrayPool<byte>.Shared.Rent(inputSize);
            try
            {
                var combinedWriter = new SshDataWriter(combined);
                combinedWriter.WriteRaw(sharedSecret);
                combinedWriter.WriteRaw(exchangeHash);

                if (previousOutput != null)
                {
                    // Use all previous hash outputs (K_1 || ... || K_{n-1})
                    combinedWriter.WriteRaw(previousOutput);
                }
                else
                {
                    // First time: use keyType and sessionId
                    combinedWriter.WriteByte((byte)keyType);
                    combinedWriter.WriteRaw(sessionId);
                }

                // Compute hash - KEX already knows the hash algorithm
                var hash = kex.ComputeHash(combined.AsSpan(0, combinedWriter.BytesWritten));

                // Copy needed bytes
                var toCopy = Math.Min(hash.Length, keyLength - currentLength);
                Array.Copy(hash, 0, result, currentLength, toCopy);
                currentLength += toCopy;

                // Save for next iteration (K_1 || ... || K_n for K_{n+1})
                previousOutput = result.AsSpan(0, currentLength).ToArray();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(combined);
            }
        }

        return result;
    }

    /// <summary>
    /// Derives all required keys for SSH transport layer.
    /// </summary>
    /// <param name="kex">Key exchange algorithm instance.</param>
    /// <param name="sharedSecret">The shared secret from key exchange.</param>
    /// <param name="exchangeHash">The exchange hash (H).</param>
    /// <param name="sessionId">The session ID (first exchange hash).</param>
    /// <param name="ivLengthC2S">IV length for client to server direction.</param>
    /// <param name="ivLengthS2C">IV length for server to client direction.</param>
    /// <param name="encKeyLengthC2S">Encryption key length for client to server.</param>
    /// <param name="encKeyLengthS2C">Encryption key length for server to client.</param>
    /// <param name="macKeyLengthC2S">MAC key length for client to server.</param>
    /// <param name="macKeyLengthS2C">MAC key length for server to client.</param>
    /// <returns>Derived keys structure containing all transport keys.</returns>
    public static DerivedKeys DeriveAllKeys(
        IKeyExchangeAlgorithm kex,
        ReadOnlySpan<byte> sharedSecret,
        ReadOnlySpan<byte> exchangeHash,
        ReadOnlySpan<byte> sessionId,
        int ivLengthC2S,
        int ivLengthS2C,
        int encKeyLengthC2S,
        int encKeyLengthS2C,
        int macKeyLengthC2S,
        int macKeyLengthS2C)
    {
        return new DerivedKeys
        {
            InitialIvClientToServer = ivLengthC2S > 0
                ? DeriveKey(kex, sharedSecret, exchangeHash, sessionId, 'A', ivLengthC2S)
                : Array.Empty<byte>(),

            InitialIvServerToClient = ivLengthS2C > 0
                ? DeriveKey(kex, sharedSecret, exchangeHash, sessionId, 'B', ivLengthS2C)
                : Array.Empty<byte>(),

            EncryptionKeyClientToServer = encKeyLengthC2S > 0
                ? DeriveKey(kex, sharedSecret, exchangeHash, sessionId, 'C', encKeyLengthC2S)
                : Array.Empty<byte>(),

            EncryptionKeyServerToClient = encKeyLengthS2C > 0
                ? DeriveKey(kex, sharedSecret, exchangeHash, sessionId, 'D', encKeyLengthS2C)
                : Array.Empty<byte>(),

            IntegrityKeyClientToServer = macKeyLengthC2S > 0
                ? DeriveKey(kex, sharedSecret, exchangeHash, sessionId, 'E', macKeyLengthC2S)
                : Array.Empty<byte>(),

            IntegrityKeyServerToClient = macKeyLengthS2C > 0
                ? DeriveKey(kex, sharedSecret, exchangeHash, sessionId, 'F', macKeyLengthS2C)
                : Array.Empty<byte>(),
        };
    }
}

/// <summary>
/// Container for derived transport layer keys.
/// </summary>
internal sealed class DerivedKeys
{
    public byte[] InitialIvClientToServer { get; set; } = Array.Empty<byte>();

    public byte[] InitialIvServerToClient { get; set; } = Array.Empty<byte>();

    public byte[] EncryptionKeyClientToServer { get; set; } = Array.Empty<byte>();

    public byte[] EncryptionKeyServerToClient { get; set; } = Array.Empty<byte>();

    public byte[] IntegrityKeyClientToServer { get; set; } = Array.Empty<byte>();

    public byte[] IntegrityKeyServerToClient { get; set; } = Array.Empty<byte>();
}
