/*
 * A Stream over an open SFTP file handle. Reads and writes go straight to the server at the stream's
 * position, one SSH_FXP_READ / SSH_FXP_WRITE per chunk of at most the buffer size (OpenSSH accepts up
 * to 256 KB per request); nothing is buffered, so Flush has nothing to do. A read may return fewer
 * bytes than asked, 0 at end of file. Length starts at the size given by the opener and grows with
 * writes past the end. Closing or disposing closes the handle once.
 */
namespace ZaltaBex.Sftp;

/// <summary>
/// A stream over a remote file opened through SFTP.
/// </summary>
public sealed class SftpFileStream : Stream
{
    private const int MaxChunkSize = 64 * 1024;

    private readonly SftpOperations _operations;
    private readonly byte[] _handle;
    private readonly bool _canRead;
    private readonly bool _canWrite;
    private readonly int _chunkSize;
    private long _position;
    private long _length;
    private bool _closed;

    /// <summary>
    /// Initializes a new stream over an open handle.
    /// </summary>
    /// <param name="operations">The SFTP operations of the session the handle belongs to.</param>
    /// <param name="handle">The open file handle; the stream closes it.</param>
    /// <param name="canRead">Whether the file was opened for reading.</param>
    /// <param name="canWrite">Whether the file was opened for writing.</param>
    /// <param name="length">The file's length when opened.</param>
    /// <param name="bufferSize">The largest read or write request in bytes (at most 64 KB are used).</param>
    internal SftpFileStream(SftpOperations operations, byte[] handle, bool canRead, bool canWrite, long length, int bufferSize)
    {
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        _canRead = canRead;
        _canWrite = canWrite;
        _length = length;
        _chunkSize = Math.Clamp(bufferSize, 1, MaxChunkSize);
    }

    /// <inheritdoc />
    public override bool CanRead => !_closed && _canRead;

    /// <inheritdoc />
    public override bool CanWrite => !_closed && _canWrite;

    /// <inheritdoc />
    public override bool CanSeek => !_closed;

    /// <inheritdoc />
    public override long Length
    {
        get
        {
            ThrowIfDisposed();
            return _length;
        }
    }

    /// <inheritdoc />
    public override long Position
    {
        get => _position;
        set => Seek(value, SeekOrigin.Begin);
    }

    /// <inheritdoc />
    public override long Seek(long offset, SeekOrigin origin)
    {
        ThrowIfDisposed();
        long position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => _length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin)),
        };
        if (position < 0)
        {
            throw new IOException("An attempt was made to move the position before the beginning of the stream.");
        }

        return _position = position;
    }

    /// <summary>
    /// Sets the file's length on the server (SSH_FXP_FSETSTAT with the size).
    /// </summary>
    /// <param name="value">The new length.</param>
    public override void SetLength(long value)
    {
        ThrowIfDisposed();
        if (!_canWrite)
        {
            throw new NotSupportedException("The stream does not support writing.");
        }

        _operations.FSetStatAsync(_handle, SftpFileAttributes.FromSize((ulong)value), CancellationToken.None)
            .AsTask().GetAwaiter().GetResult();
        _length = value;
    }

    /// <inheritdoc />
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <inheritdoc />
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <inheritdoc />
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (!_canRead)
        {
            throw new NotSupportedException("The stream does not support reading.");
        }

        if (buffer.IsEmpty)
        {
            return 0;
        }

        int read = await _operations.ReadAsync(_handle, _position, buffer[..Math.Min(buffer.Length, _chunkSize)], cancellationToken)
            .ConfigureAwait(false);
        _position += read;
        return read;
    }

    /// <inheritdoc />
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (!_canWrite)
        {
            throw new NotSupportedException("The stream does not support writing.");
        }

        while (!buffer.IsEmpty)
        {
            var chunk = buffer[..Math.Min(buffer.Length, _chunkSize)];
            await _operations.WriteAsync(_handle, _position, chunk, cancellationToken).ConfigureAwait(false);
            _position += chunk.Length;
            _length = Math.Max(_length, _position);
            buffer = buffer[chunk.Length..];
        }
    }

    /// <summary>
    /// Does nothing: every write has been acknowledged by the server when it returns.
    /// </summary>
    public override void Flush()
    {
    }

    /// <summary>
    /// Closes the file handle (SSH_FXP_CLOSE). Later calls, and disposing, do nothing more.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public async ValueTask CloseAsync(CancellationToken ct)
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        await _operations.CloseAsync(_handle, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        await CloseAsync(CancellationToken.None).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CloseAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();
        }

        base.Dispose(disposing);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_closed, this);
}
