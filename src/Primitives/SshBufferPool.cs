using System.Buffers;

namespace ZaltaBex.Primitives;

/// <summary>
/// Provides pooled buffer management for SSH packet data to reduce GC pressure.
/// </summary>
public static class SshBufferPool
{
    private static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Shared;

    /// <summary>
    /// Rents a buffer from the pool with at least the specified size.
    /// </summary>
    /// <param name="minimumSize">The minimum required buffer size.</param>
    /// <returns>A byte array from the pool with at least the requested size.</returns>
    public static byte[] Rent(int minimumSize)
    {
        if (minimumSize < 0)
            throw new ArgumentOutOfRangeException(nameof(minimumSize), "Buffer size cannot be negative.");
        return Pool.Rent(minimumSize);
    }

    /// <summary>
    /// Returns a buffer to the pool.
    /// </summary>
    /// <param name="buffer">The buffer to return.</param>
    /// <param name="clearBuffer">Whether to clear the buffer contents before returning to pool.</param>
    public static void Return(byte[] buffer, bool clearBuffer = false)
    {
        if (buffer != null)
            Pool.Return(buffer, clearBuffer);
    }
}
