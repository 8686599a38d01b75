using System.Text;
using System.Text.RegularExpressions;
using ZaltaBex.Connection;

namespace ZaltaBex.Client;

/// <summary>
/// Provides a stream-based interface for interactive shell sessions.
/// </summary>
public sealed class ShellStream : Stream
{

    private readonly ISessionChannel _channel;
    private readonly MemoryStream _readBuffer = new();
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// Gets a value indicating whether the stream supports reading.
    /// </summary>
    public override bool CanRead => !_disposed;

    /// <summary>
    /// Gets a value indicating whether the stream supports writing.
    /// </summary>
    public override bool CanWrite => !_disposed;

    /// <summary>
    /// Gets a value indicating whether the stream supports seeking (always false).
    /// </summary>
    public override bool CanSeek => false;

    /// <summary>
    /// Gets the length of data available for reading (not supported).
    /// </summary>
    public override long Length => throw new NotSupportedException();

    /// <summary>
    /// Gets or sets the current position (not supported).
    /// </summary>
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Gets the number of bytes available for reading.
    /// </summary>
    public int Available => (int)_readBuffer.Length;

    /// <summary>
    /// Gets a value indicating whether data is available for reading.
    /// </summary>
    public bool DataAvailable => _readBuffer.Length > 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="ShellStream"/> class.
    /// </summary>
    /// <param name="channel">The session channel.</param>
    internal ShellStream(ISessionChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _channel.DataReceived += OnDataReceived;
    }

    /// <summary>
    /// Reads a sequence of bytes from the stream (blocking).
    /// </summary>
    /// <param name="buffer">The buffer to read into.</param>
    /// <param name="offset">The starting offset in the buffer.</param>
    /// <param name="count">The maximum number of bytes to read.</param>
    /// <returns>The number of bytes read, or 0 if the channel is closed.</returns>
    /// <exception cref="ArgumentNullException">buffer is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">offset or count invalid.</exception>
    public override int Read(byte[] buffer, int offset, int count)
    {
        return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads a sequence of bytes from the stream asynchronously.
    /// </summary>
    /// <param name="buffer">The buffer to read into.</param>
    /// <param name="offset">The starting offset in the buffer.</param>
    /// <param name="count">The maximum number of bytes to read.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The number of bytes read, or 0 if the channel is closed.</returns>
    /// <exception cref="ArgumentNullException">buffer is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">offset or count invalid.</exception>
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        if (offset < 0 || offset >= buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (count < 0 || offset + count > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        ThrowIfDisposed();

        await _readLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Wait for data if buffer is empty
            while (_readBuffer.Length == 0 && _channel.State == SshChannelState.Open)
            {
                // Release the lock while waiting so incoming data can be buffered
                _readLock.Release();
                try
                {
                    await Task.Delay(10, ct).ConfigureAwait(false);
                }
                finally
                {
                    await _readLock.WaitAsync().ConfigureAwait(false);
                }
            }

            if (_readBuffer.Length == 0)
            {
                return 0;
            }

            // Read from buffer
            _readBuffer.Position = 0;
            var bytesRead = _readBuffer.Read(buffer, offset, count);

            // Remove read data from buffer
            if (bytesRead > 0)
            {
                var remaining = _readBuffer.Length - bytesRead;
                if (remaining > 0)
                {
                    var temp = new byte[remaining];
                    _readBuffer.Read(temp, 0, (int)remaining);
                    _readBuffer.SetLength(0);
                    _readBuffer.Write(temp, 0, temp.Length);
                }
                else
                {
                    _readBuffer.SetLength(0);
                }
            }

            return bytesRead;
        }
        finally
        {
            _readLock.Release();
        }
    }

    /// <summary>
    /// Writes a sequence of bytes to the stream (blocking).
    /// </summary>
    /// <param name="buffer">The buffer to write from.</param>
    /// <param name="offset">The starting offset in the buffer.</param>
    /// <param name="count">The number of bytes to write.</param>
    /// <exception cref="ArgumentNullException">buffer is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">offset or count invalid.</exception>
    public override void Write(byte[] buffer, int offset, int count)
    {
        WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes a sequence of bytes to the stream asynchronously.
    /// </summary>
    /// <param name="buffer">The buffer to write from.</param>
    /// <param name="offset">The starting offset in the buffer.</param>
    /// <param name="count">The number of bytes to write.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">buffer is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">offset or count invalid.</exception>
    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        if (offset < 0 || offset >= buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (count < 0 || offset + count > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        ThrowIfDisposed();

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            await _channel.WriteAsync(data, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Reads all available data from the stream.
    /// </summary>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <returns>The text read from the stream.</returns>
    public string Read(Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;

        _readLock.Wait();
        try
        {
            if (_readBuffer.Length == 0)
            {
                return string.Empty;
            }

            var bytes = _readBuffer.ToArray();
            _readBuffer.SetLength(0);

            return encoding.GetString(bytes);
        }
        finally
        {
            _readLock.Release();
        }
    }

    /// <summary>
    /// Reads a line from the stream with a timeout (blocking).
    /// A line is terminated by '\n' character.
    /// </summary>
    /// <param name="timeout">The maximum time to wait for a line.</param>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <returns>The line read (without line terminator).</returns>
    public string ReadLine(TimeSpan timeout, Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;

        using var cts = new CancellationTokenSource(timeout);
        return ReadLineAsync(encoding, cts.Token).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads a line from the stream asynchronously.
    /// A line is terminated by '\n' character.
    /// </summary>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The line read (without line terminator).</returns>
    public async Task<string> ReadLineAsync(Encoding? encoding = null, CancellationToken ct = default)
    {
        encoding ??= Encoding.UTF8;

        var line = new MemoryStream();

        var buffer = new byte[1];
        while (!ct.IsCancellationRequested)
        {
            var bytesRead = await ReadAsync(buffer, 0, 1, ct).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                break;
            }

            var ch = (char)buffer[0];

            if (ch == '\n')
            {
                break;
            }

            if (ch == '\r')
            {
                // Handle CRLF or CR
                continue;
            }

            line.WriteByte(buffer[0]);
        }

        return encoding.GetString(line.ToArray());
    }

    /// <summary>
    /// Waits for the specified text to appear in the stream (blocking).
    /// </summary>
    /// <param name="expected">The text to wait for.</param>
    /// <param name="timeout">The maximum time to wait.</param>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <returns>All data read up to and including the expected text.</returns>
    public string Expect(string expected, TimeSpan timeout, Encoding? encoding = null)
    {
        return ExpectAsync(expected, timeout, encoding).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits for the specified text to appear in the stream asynchronously.
    /// </summary>
    /// <param name="expected">The text to wait for.</param>
    /// <param name="timeout">The maximum time to wait.</param>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="stripAnsiCodes">Whether to strip ANSI escape codes before matching (default true).</param>
    /// <returns>All data read up to and including the expected text.</returns>
    /// <exception cref="TimeoutException">Expected text not received within timeout.</exception>
    /// <exception cref="ArgumentException">expected is null or empty.</exception>
    public async Task<string> ExpectAsync(
        string expected,
        TimeSpan? timeout = null,
        Encoding? encoding = null,
        CancellationToken ct = default,
        bool stripAnsiCodes = true)
    {
        if (string.IsNullOrEmpty(expected))
        {
            throw new ArgumentException("Expected text cannot be empty", nameof(expected));
        }

        encoding ??= Encoding.UTF8;
        timeout ??= TimeSpan.FromSeconds(30);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout.Value);

        var received = new MemoryStream();
        var buffer = new byte[1024];

        try
        {
            while (!cts.Token.IsCancellationRequested)
            {
                var bytesRead = await ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false);
                if (bytesRead == 0)
                {
                    throw new TimeoutException("Channel closed before expected text appeared");
                }

                received.Write(buffer, 0, bytesRead);

                var raw = encoding.GetString(received.GetBuffer(), 0, (int)received.Length);
                var text = raw;
                if (stripAnsiCodes)
                {
                    text = StripAnsiEscapeCodes(text);
                }

                if (text.Contains(expected))
                {
                    var at = raw.IndexOf(expected, StringComparison.Ordinal);
                    return KeepRest(received, raw, at < 0 ? raw.Length : at + expected.Length, encoding);
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Expected text '{expected}' not received within {timeout.Value.TotalSeconds} seconds");
        }

        throw new TimeoutException($"Expected text '{expected}' not received within {timeout.Value.TotalSeconds} seconds");
    }

    /// <summary>
    /// Waits for text matching the regex pattern to appear in the stream (blocking).
    /// </summary>
    /// <param name="pattern">The regex pattern to match.</param>
    /// <param name="timeout">The maximum time to wait.</param>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <returns>All data read up to and including the match.</returns>
    public string Expect(Regex pattern, TimeSpan timeout, Encoding? encoding = null)
    {
        return ExpectAsync(pattern, timeout, encoding).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits for text matching the regex pattern to appear in the stream asynchronously.
    /// </summary>
    /// <param name="pattern">The regex pattern to match.</param>
    /// <param name="timeout">The maximum time to wait.</param>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="stripAnsiCodes">Whether to strip ANSI escape codes before matching (default true).</param>
    /// <returns>All data read up to and including the match.</returns>
    /// <exception cref="TimeoutException">Pattern not matched within timeout.</exception>
    /// <exception cref="ArgumentNullException">pattern is null.</exception>
    public async Task<string> ExpectAsync(
        Regex pattern,
        TimeSpan? timeout = null,
        Encoding? encoding = null,
        CancellationToken ct = default,
        bool stripAnsiCodes = true)
    {
        if (pattern == null)
        {
            throw new ArgumentNullException(nameof(pattern));
        }

        encoding ??= Encoding.UTF8;
        timeout ??= TimeSpan.FromSeconds(30);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout.Value);

        var received = new MemoryStream();
        var buffer = new byte[1024];

        try
        {
            while (!cts.Token.IsCancellationRequested)
            {
                var bytesRead = await ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false);
                if (bytesRead == 0)
                {
                    throw new TimeoutException("Channel closed before pattern matched");
                }

                received.Write(buffer, 0, bytesRead);

                var raw = encoding.GetString(received.GetBuffer(), 0, (int)received.Length);
                var text = raw;
                if (stripAnsiCodes)
                {
                    text = StripAnsiEscapeCodes(text);
                }

                if (pattern.IsMatch(text))
                {
                    var match = pattern.Match(raw);
                    return KeepRest(received, raw, match.Success ? match.Index + match.Length : raw.Length, encoding);
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Pattern '{pattern}' not matched within {timeout.Value.TotalSeconds} seconds");
        }

        throw new TimeoutException($"Pattern '{pattern}' not matched within {timeout.Value.TotalSeconds} seconds");
    }

    /// <summary>
    /// Writes text to the stream with newline.
    /// </summary>
    /// <param name="line">The text to write.</param>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    public void WriteLine(string line, Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;
        var bytes = encoding.GetBytes(line + "\n");
        Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Writes text to the stream with newline asynchronously.
    /// </summary>
    /// <param name="line">The text to write.</param>
    /// <param name="encoding">The text encoding (default UTF8).</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task WriteLineAsync(string line, Encoding? encoding = null, CancellationToken ct = default)
    {
        encoding ??= Encoding.UTF8;
        var bytes = encoding.GetBytes(line + "\n");
        await WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends terminal window change notification.
    /// </summary>
    /// <param name="columns">Terminal width in characters.</param>
    /// <param name="rows">Terminal height in characters.</param>
    public async Task SendWindowChangeAsync(uint columns, uint rows)
    {
        await _channel.SendWindowChangeAsync(columns, rows, 0u, 0u, default).ConfigureAwait(false);
    }

    /// <summary>
    /// Flushes the stream (no-op for shell stream).
    /// </summary>
    public override void Flush()
    {
        // No-op
    }

    /// <summary>
    /// Sets the position within the stream (not supported).
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Sets the length of the stream (not supported).
    /// </summary>
    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Releases the resources used by the stream and closes the channel.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (disposing)
        {
            _channel.DataReceived -= OnDataReceived;
            _readLock.Dispose();
            _writeLock.Dispose();
            _readBuffer.Dispose();

            // Close channel synchronously (best-effort)
            try
            {
                _channel.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch
            {
                // Ignore disposal errors
            }
        }

        base.Dispose(disposing);
    }

    #region Private Methods

    /// <summary>
    /// Puts the bytes read past a match back in front of the read buffer and returns the text up to the match.
    /// </summary>
    private string KeepRest(MemoryStream received, string text, int end, Encoding encoding)
    {
        var used = Math.Min(encoding.GetByteCount(text.AsSpan(0, end)), (int)received.Length);
        _readLock.Wait();
        try
        {
            var queued = _readBuffer.ToArray();
            _readBuffer.SetLength(0);
            _readBuffer.Write(received.GetBuffer(), used, (int)received.Length - used);
            _readBuffer.Write(queued);
        }
        finally
        {
            _readLock.Release();
        }

        return text[..end];
    }

    private void OnDataReceived(object? sender, ChannelDataEventArgs e)
    {
        if (e.Data.Length > 0)
        {
            _readLock.Wait();
            try
            {
                // Append to read buffer
                var currentPosition = _readBuffer.Position;
                _readBuffer.Position = _readBuffer.Length;
                _readBuffer.Write(e.Data.Span);
                _readBuffer.Position = currentPosition;
            }
            finally
            {
                _readLock.Release();
            }
        }
    }

    /// <summary>
    /// Strips ANSI escape codes from text.
    /// </summary>
    /// <param name="text">The text containing ANSI codes.</param>
    /// <returns>Text with ANSI codes removed.</returns>
    public static string StripAnsiEscapeCodes(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return AnsiEscapeCodeRegex.Replace(text, string.Empty);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ShellStream));
        }
    }

    #endregion
    /// <summary>
    /// Regex pattern to match ANSI escape codes.
    /// </summary>
    private static readonly Regex AnsiEscapeCodeRegex = new(
        @"\x1B(?:[@-Z\\-_]|\[[0-9;?]*[ -/]*[@-~]|\][^\x07]*(?:\x07|\x1B\\)|\[[\?]?[0-9;]*[a-zA-Z])",
        RegexOptions.Compiled);
}
