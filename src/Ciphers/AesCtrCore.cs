/*
 * Implements counter mode by encrypting a 16-byte counter with AES in ECB mode without padding and
 * XORing that keystream into the data. The counter starts at the IV and advances after every
 * block, so successive Transform calls continue one keystream. A partial final block drops its
 * unused keystream bytes, and the next call starts on a fresh block. Dispose releases the AES
 * objects and zeroes both buffers.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace ZaltaBex.Ciphers;

/// <summary>
/// Core AES-CTR implementation using ECB + XOR pattern
/// </summary>
internal sealed class AesCtrCore : IDisposable
{
    private readonly Aes _aes;
    private readonly ICryptoTransform _ecbEncryptor;
    /// <summary>
    /// Holds the next counter value; _counterBlock receives its encryption, reused for each block.
    /// </summary>
    private readonly byte[] _counter;
    private readonly byte[] _counterBlock;
    private bool _disposed;

    public AesCtrCore(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv)
    {
        if (iv.Length != 16)
            throw new ArgumentException("IV must be 16 bytes", nameof(iv));

        _aes = Aes.Create();
        _aes.Mode = CipherMode.ECB;
        _aes.Padding = PaddingMode.None;
        // A 16-byte key gives 128 bits and a 32-byte key gives 256.
        _aes.KeySize = key.Length * 8;
        var keyBytes = new byte[key.Length];
        key.CopyTo(keyBytes);
        _aes.Key = keyBytes;
        Array.Clear(keyBytes, 0, keyBytes.Length); // Clear sensitive data

        _counter = new byte[16];
        iv.CopyTo(_counter);

        _counterBlock = new byte[16];
        _ecbEncryptor = _aes.CreateEncryptor();
    }

    /// <summary>
    /// Transform data using CTR mode
    /// </summary>
    public void Transform(ReadOnlySpan<byte> input, Span<byte> output)
    {
        // Extra output space is left untouched; empty input writes nothing and leaves the counter
        // unchanged.
        if (output.Length < input.Length)
            throw new ArgumentException("Output buffer too small", nameof(output));

        int processed = 0;
        int remaining = input.Length;

        while (remaining > 0)
        {
            // Encrypt counter block using ECB
            _ecbEncryptor.TransformBlock(_counter, 0, 16, _counterBlock, 0);

            // Process up to 16 bytes
            int blockSize = Math.Min(remaining, 16);
            for (int i = 0; i < blockSize; i++)
            {
                output[processed + i] = (byte)(input[processed + i] ^ _counterBlock[i]);
            }

            // Increment counter
            IncrementCounter();

            processed += blockSize;
            remaining -= blockSize;
        }
    }

    /// <summary>
    /// Increment 128-bit counter (big-endian)
    /// </summary>
    private void IncrementCounter()
    {
        // Increment from least significant byte
        for (int i = 15; i >= 0; i--)
        {
            // Carries toward byte 0, so a counter ending 00 FF becomes 01 00; all FF bytes wrap to
            // zero.
            if (++_counter[i] != 0)
                break;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        _ecbEncryptor?.Dispose();
        _aes?.Dispose();

        // Clear sensitive data
        if (_counter != null)
            Array.Clear(_counter, 0, _counter.Length);
        if (_counterBlock != null)
            Array.Clear(_counterBlock, 0, _counterBlock.Length);
    }
}
