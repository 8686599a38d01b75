using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace ZaltaBex.Primitives;

/// <summary>
/// SSH binary protocol helpers for encoding and decoding data according to RFC 4251.
/// Provides utility methods for data encoding and cryptographic operations.
/// </summary>
internal static class SshBinaryHelpers
{
    /// <summary>
    /// Encodes a BigInteger value as an SSH mpint (multiple precision integer).
    /// According to RFC 4251 Section 5, mpint is encoded as:
    /// - uint32    length
    /// - byte[n]   data
    /// The length field is the length of the data portion, and data is in big-endian format.
    /// Negative numbers are represented in two's complement format.
    /// Leading zero bytes must be omitted unless it makes the number negative (MSB set).
    /// </summary>
    /// <param name="value">The BigInteger value to encode.</param>
    /// <returns>The encoded mpint byte array.</returns>
    public static byte[] EncodeMpInt(BigInteger value)
    {
        byte[] bytes = value.ToByteArray();
        Array.Reverse(bytes);

        int stripLeadingZeros = 0;
        for (; stripLeadingZeros < bytes.Length - 1 && bytes[stripLeadingZeros] == 0; stripLeadingZeros++)
        {
            if ((bytes[stripLeadingZeros + 1] & 0x80) != 0)
                break;
        }

        int trimmedLength = bytes.Length - stripLeadingZeros;
        byte[] result = new byte[4 + trimmedLength];
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(0, 4), (uint)trimmedLength);
        bytes.AsSpan(stripLeadingZeros, trimmedLength).CopyTo(result.AsSpan(4));

        return result;
    }

    /// <summary>
    /// Decodes an SSH mpint (multiple precision integer) into a BigInteger.
    /// According to RFC 4251 Section 5, mpint is encoded as:
    /// - uint32    length
    /// - byte[n]   data
    /// </summary>
    /// <param name="data">The byte array containing the mpint data.</param>
    /// <param name="value">The decoded BigInteger value.</param>
    /// <returns>The number of bytes consumed.</returns>
    public static int DecodeMpInt(ReadOnlySpan<byte> data, out BigInteger value)
    {
        if (data.Length < 4)
            throw new ArgumentException("Data too short for mpint length");

        uint length = BinaryPrimitives.ReadUInt32BigEndian(data);
        if (data.Length < 4 + length)
            throw new ArgumentException("Data too short for mpint value");

        if (length == 0)
        {
            value = BigInteger.Zero;
            return 4;
        }

        var bytes = data.Slice(4, (int)length);
        var reversed = new byte[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            reversed[i] = bytes[bytes.Length - 1 - i];
        }

        value = new BigInteger(reversed);
        return (int)(4 + length);
    }

    /// <summary>
    /// Encodes a byte array as an SSH string.
    /// According to RFC 4251 Section 5, string is encoded as:
    /// - uint32    length
    /// - byte[n]   data
    /// </summary>
    /// <param name="data">The data to encode.</param>
    /// <returns>The encoded string byte array.</returns>
    public static byte[] EncodeString(ReadOnlySpan<byte> data)
    {
        byte[] result = new byte[4 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(0, 4), (uint)data.Length);
        data.CopyTo(result.AsSpan(4));
        return result;
    }

    /// <summary>
    /// Writes an SSH string to a hash.
    /// According to RFC 4251 Section 5, string is encoded as:
    /// - uint32    length
    /// - byte[n]   data
    /// </summary>
    /// <param name="hash">The hash to write to.</param>
    /// <param name="data">The data to write.</param>
    public static void WriteString(IncrementalHash hash, ReadOnlyMemory<byte> data)
    {
        Span<byte> lengthBuffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(lengthBuffer, (uint)data.Length);
        hash.AppendData(lengthBuffer);
        hash.AppendData(data.Span);
    }

    /// <summary>
    /// Writes an SSH mpint to a hash.
    /// </summary>
    /// <param name="hash">The hash to write to.</param>
    /// <param name="value">The BigInteger value to write.</param>
    public static void WriteMpInt(IncrementalHash hash, BigInteger value)
    {
        var encoded = EncodeMpInt(value);
        hash.AppendData(encoded);
    }

    /// <summary>
    /// Writes a pre-encoded SSH mpint to a hash.
    /// </summary>
    /// <param name="hash">The hash to write to.</param>
    /// <param name="mpintBytes">The pre-encoded mpint bytes.</param>
    public static void WriteMpIntBytes(IncrementalHash hash, ReadOnlyMemory<byte> mpintBytes)
    {
        hash.AppendData(mpintBytes.Span);
    }

    /// <summary>
    /// Generates random bytes using cryptographically secure random number generator.
    /// </summary>
    /// <param name="length">The number of random bytes to generate.</param>
    /// <returns>An array of random bytes.</returns>
    public static byte[] GenerateRandomBytes(int length)
    {
        byte[] result = new byte[length];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(result);
        return result;
    }

    /// <summary>
    /// Generates a random BigInteger for cryptographic operations.
    /// </summary>
    /// <param name="max">The maximum value (exclusive).</param>
    /// <returns>A random BigInteger in the range [2, max-1].</returns>
    public static BigInteger GenerateRandomBigInteger(BigInteger max)
    {
        if (max <= 1)
            throw new ArgumentException("Max must be greater than 1", nameof(max));

        byte[] maxBytes = max.ToByteArray();
        byte[] random = new byte[maxBytes.Length];

        BigInteger result;
        using (var rng = RandomNumberGenerator.Create())
        {
            do
            {
                rng.GetBytes(random);

                random[random.Length - 1] &= 0x7F;

                result = new BigInteger(random);
            } while (result <= 1 || result >= max);
        }

        return result;
    }
}
