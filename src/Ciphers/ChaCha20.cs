using System.Buffers.Binary;

namespace ZaltaBex.Ciphers;

/// <summary>
/// ChaCha20 stream cipher implementation (RFC 8439)
/// </summary>
public sealed class ChaCha20 : IDisposable
{
    private const int StateSize = 16;
    private const int BlockSize = 64;

    private readonly uint[] _state = new uint[StateSize];
    private readonly byte[] _keyStream = new byte[BlockSize];
    private int _position;

    /// <summary>
    /// Creates and initializes ChaCha20 cipher
    /// </summary>
    /// <param name="key">32-byte key</param>
    /// <param name="nonce">12-byte nonce</param>
    /// <param name="counter">Initial counter value (default 0)</param>
    public ChaCha20(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, uint counter = 0)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must be 32 bytes", nameof(key));
        if (nonce.Length != 12)
            throw new ArgumentException("Nonce must be 12 bytes", nameof(nonce));

        Initialize(key, nonce, counter);
    }

    /// <summary>
    /// Processes data through ChaCha20 cipher (encrypt or decrypt)
    /// </summary>
    /// <param name="input">Input data</param>
    /// <param name="output">Output buffer</param>
    public void Transform(ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (output.Length < input.Length)
            throw new ArgumentException("Output buffer too small", nameof(output));

        for (int i = 0; i < input.Length; i++)
        {
            if (_position >= BlockSize)
            {
                GenerateBlock();
                _position = 0;
            }

            output[i] = (byte)(input[i] ^ _keyStream[_position++]);
        }
    }

    /// <summary>
    /// Initializes state array with constants, key, counter, and nonce
    /// </summary>
    private void Initialize(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, uint counter)
    {
        // ChaCha20 constants: "expand 32-byte k"
        _state[0] = 0x61707865; // "expa"
        _state[1] = 0x3320646e; // "nd 3"
        _state[2] = 0x79622d32; // "2-by"
        _state[3] = 0x6b206574; // "te k"

        // Key (256 bits)
        _state[4] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(0, 4));
        _state[5] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(4, 4));
        _state[6] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(8, 4));
        _state[7] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(12, 4));
        _state[8] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(16, 4));
        _state[9] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(20, 4));
        _state[10] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(24, 4));
        _state[11] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(28, 4));

        // Counter (32 bits)
        _state[12] = counter;

        // Nonce (96 bits)
        _state[13] = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(0, 4));
        _state[14] = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(4, 4));
        _state[15] = BinaryPrimitives.ReadUInt32LittleEndian(nonce.Slice(8, 4));

        // Force block generation on first transform
        _position = BlockSize;
    }

    /// <summary>
    /// Generates a 64-byte block of keystream
    /// </summary>
    private void GenerateBlock()
    {
        uint[] x = new uint[StateSize];
        Array.Copy(_state, x, StateSize);

        // Perform 20 rounds (10 iterations of 2 rounds each)
        for (int i = 0; i < 10; i++)
        {
            // Column rounds
            QuarterRound(x, 0, 4, 8, 12);
            QuarterRound(x, 1, 5, 9, 13);
            QuarterRound(x, 2, 6, 10, 14);
            QuarterRound(x, 3, 7, 11, 15);

            // Diagonal rounds
            QuarterRound(x, 0, 5, 10, 15);
            QuarterRound(x, 1, 6, 11, 12);
            QuarterRound(x, 2, 7, 8, 13);
            QuarterRound(x, 3, 4, 9, 14);
        }

        // Add original state
        for (int i = 0; i < StateSize; i++)
        {
            x[i] += _state[i];
        }

        // Convert to keystream bytes (little-endian)
        for (int i = 0; i < StateSize; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(_keyStream.AsSpan(i * 4, 4), x[i]);
        }

        // Increment counter
        _state[12]++;
    }

    /// <summary>
    /// ChaCha20 quarter round function
    /// </summary>
    private static void QuarterRound(uint[] x, int a, int b, int c, int d)
    {
        x[a] += x[b];
        x[d] = RotateLeft(x[d] ^ x[a], 16);

        x[c] += x[d];
        x[b] = RotateLeft(x[b] ^ x[c], 12);

        x[a] += x[b];
        x[d] = RotateLeft(x[d] ^ x[a], 8);

        x[c] += x[d];
        x[b] = RotateLeft(x[b] ^ x[c], 7);
    }

    /// <summary>
    /// Rotates bits left
    /// </summary>
    private static uint RotateLeft(uint value, int bits)
    {
        return (value << bits) | (value >> (32 - bits));
    }

    /// <summary>
    /// Clears sensitive state data
    /// </summary>
    public void Clear()
    {
        Array.Clear(_state, 0, _state.Length);
        Array.Clear(_keyStream, 0, _keyStream.Length);
        _position = 0;
    }

    public void Dispose()
    {
        Clear();
    }
}
