using System.Buffers;

namespace ZaltaBex.Primitives;

/// <summary>
/// A buffer for SSH packet data that uses pooled memory for efficiency.
/// </summary>
public struct SshBuffer : IDisposable
{
    private byte[]? _buffer;
    private readonly int _length;
    private bool _disposed;

    /// <summary>
    /// Creates a new SSH buffer with the specified size.
    /// </summary>
    /// <param name="size">The size of the buffer.</param>
    public SshBuffer(int size)
    {
        _buffer = SshBufferPool.Rent(size);
        _length = size;
        _disposed = false;
    }

    /// <summary>
    /// Gets a span over the buffer data.
    /// </summary>
    public Span<byte> Span
    {
        get
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SshBuffer));
            if (_buffer == null)
                return Span<byte>.Empty;
            return new Span<byte>(_buffer, 0, _length);
        }
    }

    /// <summary>
    /// Gets a memory over the buffer data.
    /// </summary>
    public Memory<byte> Memory
    {
        get
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SshBuffer));
            if (_buffer == null)
                return Memory<byte>.Empty;
            return new Memory<byte>(_buffer, 0, _length);
        }
    }

    /// <summary>
    /// Gets the underlying byte array.
    /// </summary>
    public byte[] Array
    {
        get
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SshBuffer));
            return _buffer ?? System.Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Gets the length of the buffer data.
    /// </summary>
    public int Length => _length;

    /// <summary>
    /// Disposes the buffer and returns it to the pool.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            if (_buffer != null)
            {
                SshBufferPool.Return(_buffer);
                _buffer = null;
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// Disposes the buffer and returns it to the pool, optionally clearing the buffer data.
    /// </summary>
    /// <param name="clearBuffer">Whether to clear the buffer contents before returning to pool.</param>
    public void Dispose(bool clearBuffer)
    {
        if (!_disposed)
        {
            if (_buffer != null)
            {
                SshBufferPool.Return(_buffer, clearBuffer);
                _buffer = null;
            }
            _disposed = true;
        }
    }
}
