/*
 * Adapts an ISshChannel to System.IO.Stream. Reads and writes forward to the channel's async
 * methods, while Length, Position, Seek and SetLength throw NotSupportedException. The synchronous
 * Read and Write block on the async call and turn ReadTimeout and WriteTimeout into a cancellation
 * token. Disposing the stream, by either path, disposes the channel once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZaltaBex.Connection;

namespace ZaltaBex.Core.Connection;

/// <summary>
/// Stream adapter over an SSH channel.
/// </summary>
public sealed class ChannelStream : Stream
{
    private readonly ISshChannel _channel;
    /// <summary>
    /// Guards against disposing the channel twice.
    /// </summary>
    private bool _disposed;

    public ChannelStream(ISshChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override bool CanTimeout => true;
    /// <summary>
    /// In milliseconds. Timeout.Infinite (-1) gives a token that never cancels.
    /// </summary>
    public override int ReadTimeout { get; set; } = Timeout.Infinite;
    public override int WriteTimeout { get; set; } = Timeout.Infinite;
    public override long Length => throw new NotSupportedException("Length is not supported for SSH channels");
    public override long Position
    {
        get => throw new NotSupportedException("Position is not supported for SSH channels");
        set => throw new NotSupportedException("Position is not supported for SSH channels");
    }

    public override void Flush()
    {
        // SSH channels don't buffer
    }

    public override Task FlushAsync(CancellationToken cancellationToken)
    {
        // SSH channels don't buffer
        return Task.CompletedTask;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0 || offset > buffer.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        // Checking offset + count catches ranges that overrun the array even when each value is
        // valid alone, such as offset 8 and count 4 on a 10-byte buffer.
        if (count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));

        var memory = new Memory<byte>(buffer, offset, count);
        // This token signals cancellation once the delay elapses. With a ReadTimeout of 5000, a
        // read still pending after five seconds is asked to cancel.
        using var timeout = new CancellationTokenSource(ReadTimeout);
        // Blocks the calling thread until the channel's read completes.
        return _channel.ReadAsync(memory, timeout.Token).AsTask().GetAwaiter().GetResult();
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0 || offset > buffer.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));

        var memory = new Memory<byte>(buffer, offset, count);
        // The caller's token is passed through unchanged, so ReadTimeout applies only to the
        // synchronous Read.
        return await _channel.ReadAsync(memory, cancellationToken).ConfigureAwait(false);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        return await _channel.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0 || offset > buffer.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));

        var memory = new ReadOnlyMemory<byte>(buffer, offset, count);
        // Same timeout handling as Read, using WriteTimeout.
        using var timeout = new CancellationTokenSource(WriteTimeout);
        _channel.WriteAsync(memory, timeout.Token).AsTask().GetAwaiter().GetResult();
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0 || offset > buffer.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));

        var memory = new ReadOnlyMemory<byte>(buffer, offset, count);
        await _channel.WriteAsync(memory, cancellationToken).ConfigureAwait(false);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _channel.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException("Seek is not supported for SSH channels");
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException("SetLength is not supported for SSH channels");
    }

    protected override void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            // Blocks on the channel's async disposal. This runs only when called from Dispose, not
            // from a finalizer.
            _channel.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        // Set only after the channel is disposed, so an exception from the channel leaves the flag
        // clear.
        _disposed = true;
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (_disposed) return;

        // Disposes the channel first, then marks the stream disposed and lets the base Stream
        // finish.
        await _channel.DisposeAsync().ConfigureAwait(false);

        _disposed = true;
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
