using System.Buffers.Binary;

namespace ZaltaBex.Primitives;

/// <summary>
/// Helper methods for reading and writing binary data.
/// </summary>
internal static class BinaryHelpers
{
    /// <summary>
    /// Reads a 32-bit unsigned integer in big-endian format.
    /// </summary>
    public static uint ReadUInt32BigEndian(ReadOnlySpan<byte> source)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(source);
    }

    /// <summary>
    /// Reads a 64-bit unsigned integer in big-endian format.
    /// </summary>
    public static ulong ReadUInt64BigEndian(ReadOnlySpan<byte> source)
    {
        return BinaryPrimitives.ReadUInt64BigEndian(source);
    }

    /// <summary>
    /// Writes a 32-bit unsigned integer in big-endian format.
    /// </summary>
    public static void WriteUInt32BigEndian(Span<byte> destination, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(destination, value);
    }

    /// <summary>
    /// Writes a 64-bit unsigned integer in big-endian format.
    /// </summary>
    public static void WriteUInt64BigEndian(Span<byte> destination, ulong value)
    {
        BinaryPrimitives.WriteUInt64BigEndian(destination, value);
    }
}
