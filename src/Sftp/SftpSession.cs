/*
 * An SFTP version 3 session over a session channel on which the "sftp" subsystem runs. Every packet
 * is uint32 length || byte type || body. InitializeAsync sends SSH_FXP_INIT (version 3) and reads
 * SSH_FXP_VERSION with the server's extension pairs, then starts the receive loop. The loop reads
 * the channel with ReadAsync (the channel queues all data there; DataReceived is only a notification)
 * and puts packets together across chunk boundaries. Each request carries a fresh uint32 id and waits
 * on its own TaskCompletionSource until the reply with that id arrives. When the channel closes, all
 * waiting requests fail with SftpException.
 */
using ZaltaBex.Connection;
using ZaltaBex.Primitives;

namespace ZaltaBex.Sftp;

/// <summary>
/// SFTP version 3 session on an "sftp" subsystem channel.
/// </summary>
internal sealed class SftpSession : ISftpSession
{
    private const byte FxpInit = 1;
    private const byte FxpVersion = 2;
    private const int ClientVersion = 3;
    private const int HeaderSize = 9; // uint32 length, byte type, uint32 request id

    private readonly ISessionChannel _channel;
    private readonly Dictionary<uint, TaskCompletionSource<byte[]>> _pending = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Dictionary<string, string> _extensions = new(StringComparer.Ordinal);
    private uint _nextId;
    private bool _closed;
    private bool _disposed;

    /// <summary>
    /// Initializes a new session on a channel whose "sftp" subsystem has been started.
    /// </summary>
    /// <param name="channel">The subsystem channel; the session owns it from now on.</param>
    public SftpSession(ISessionChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    /// <inheritdoc />
    public int ProtocolVersion { get; private set; }

    /// <inheritdoc />
    public bool IsOpen => !_disposed && !_closed && ProtocolVersion != 0;

    /// <inheritdoc />
    public bool SupportsExtension(string extensionName) => _extensions.ContainsKey(extensionName);

    /// <inheritdoc />
    public string? GetExtensionVersion(string extensionName) => _extensions.GetValueOrDefault(extensionName);

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> GetExtensions() => _extensions.AsReadOnly();

    /// <summary>
    /// Performs the SSH_FXP_INIT / SSH_FXP_VERSION handshake and starts receiving replies.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="SftpException">If the server closes the channel or answers with something else.</exception>
    public async ValueTask InitializeAsync(CancellationToken ct)
    {
        ThrowIfDisposed();
        var init = new byte[HeaderSize];
        BinaryHelpers.WriteUInt32BigEndian(init, HeaderSize - 4);
        init[4] = FxpInit;
        BinaryHelpers.WriteUInt32BigEndian(init.AsSpan(5), ClientVersion);
        await _channel.WriteAsync(init, ct).ConfigureAwait(false);

        var reply = await ReadPacketAsync(ct).ConfigureAwait(false)
            ?? throw new SftpException("The SFTP server closed the channel during initialisation.", SftpStatusCode.ConnectionLost);
        if (reply.Length < 5 || reply[0] != FxpVersion)
        {
            throw new SftpException("The SFTP server did not answer SSH_FXP_INIT with SSH_FXP_VERSION.", SftpStatusCode.BadMessage);
        }

        var reader = new SftpDataReader(reply.AsSpan(1));
        ProtocolVersion = (int)Math.Min(reader.ReadUInt32(), ClientVersion);
        while (reader.Remaining > 0)
        {
            string name = reader.ReadString();
            _extensions[name] = reader.ReadString();
        }

        _ = ReceiveLoopAsync();
    }

    /// <inheritdoc />
    public async ValueTask<byte[]> RequestAsync(byte type, int capacity, SftpBodyWriter body, CancellationToken ct)
    {
        ThrowIfDisposed();
        var packet = new byte[HeaderSize + capacity];
        var writer = new SftpDataWriter(packet.AsSpan(HeaderSize));
        body(ref writer);
        int length = HeaderSize + writer.BytesWritten;

        var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        uint id;
        lock (_pending)
        {
            if (_closed)
            {
                throw ClosedException();
            }

            id = ++_nextId;
            _pending[id] = reply;
        }

        BinaryHelpers.WriteUInt32BigEndian(packet, (uint)length - 4);
        packet[4] = type;
        BinaryHelpers.WriteUInt32BigEndian(packet.AsSpan(5), id);
        try
        {
            // One packet at a time: the channel may split a large write into several messages.
            // Once writing has begun it is not cancelled, so no half packet is left on the channel.
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _channel.WriteAsync(packet.AsMemory(0, length), CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch
        {
            Forget(id);
            throw;
        }

        using (ct.Register(() => { Forget(id); reply.TrySetCanceled(ct); }))
        {
            return await reply.Task.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Closes the channel; requests still waiting fail.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        FailPending();
        await _channel.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Hands each incoming reply to the request with its id until the channel ends.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        try
        {
            while (await ReadPacketAsync(CancellationToken.None).ConfigureAwait(false) is { } packet)
            {
                if (packet.Length < 5)
                {
                    continue;
                }

                TaskCompletionSource<byte[]>? reply;
                lock (_pending)
                {
                    _pending.Remove(BinaryHelpers.ReadUInt32BigEndian(packet.AsSpan(1)), out reply);
                }

                reply?.TrySetResult(packet);
            }
        }
        catch (Exception)
        {
            // A broken channel ends the session just like a closed one.
        }
        finally
        {
            FailPending();
        }
    }

    /// <summary>
    /// Reads one packet: its length, then that many bytes (type and body). Returns null at end of channel.
    /// </summary>
    private async ValueTask<byte[]?> ReadPacketAsync(CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactlyAsync(header, ct).ConfigureAwait(false))
        {
            return null;
        }

        var packet = new byte[BinaryHelpers.ReadUInt32BigEndian(header)];
        return await ReadExactlyAsync(packet, ct).ConfigureAwait(false) ? packet : null;
    }

    /// <summary>
    /// Fills the buffer from the channel, across as many data chunks as it takes. Returns false at end of channel.
    /// </summary>
    private async ValueTask<bool> ReadExactlyAsync(Memory<byte> buffer, CancellationToken ct)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = await _channel.ReadAsync(buffer[read..], ct).ConfigureAwait(false)) == 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Stops waiting for the reply with the given id.
    /// </summary>
    private void Forget(uint id)
    {
        lock (_pending)
        {
            _pending.Remove(id);
        }
    }

    /// <summary>
    /// Marks the session closed and fails every waiting request.
    /// </summary>
    private void FailPending()
    {
        lock (_pending)
        {
            _closed = true;
            foreach (var reply in _pending.Values)
            {
                reply.TrySetException(ClosedException());
            }

            _pending.Clear();
        }
    }

    private static SftpException ClosedException() =>
        new("The SFTP session is closed.", SftpStatusCode.ConnectionLost);

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
