/*
 * Provides the shared channel machinery: state tracking, flow-control windows in both directions,
 * buffering of received data and chunked sending. Incoming data arrives through the internal
 * Handle methods. These charge it against the local window, queue it for ReadAsync, raise an event
 * and top the window up when it runs low. EOF and close complete the queues, so readers drain what
 * is left and then get 0. Outgoing data is split by WriteAsync and WriteExtendedAsync into pieces
 * bounded by the peer's packet limit and remaining window, one chunk at a time. SetOpenConfirmed
 * must run before sending, since it supplies the remote id, window and packet limit.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZaltaBex.Common;
using ZaltaBex.Connection;
using ZaltaBex.Primitives;

namespace ZaltaBex.Core.Connection;

/// <summary>
/// Base implementation for SSH channels.
/// </summary>
internal abstract class SshChannel : ISshChannel
{
    private readonly IChannelManager _manager;
    /// <summary>
    /// Guards the state, both window counters, the remote packet limit and the leftover read data.
    /// </summary>
    private readonly object _stateLock = new();
    private SshChannelState _state;
    /// <summary>
    /// Bytes the peer may still send before it needs a window adjust; it starts at the initial
    /// window passed to the constructor.
    /// </summary>
    private uint _localWindowSize;
    /// <summary>
    /// Bytes this side may still send. It is zero until SetOpenConfirmed, grows through
    /// HandleWindowAdjust and shrinks with each sent chunk.
    /// </summary>
    private uint _remoteWindowSize;
    /// <summary>
    /// Upper bound on one outgoing chunk, set by SetOpenConfirmed.
    /// </summary>
    private uint _remoteMaxPacketSize;
    /// <summary>
    /// Received data chunks in arrival order, written by HandleDataAsync and read by ReadAsync.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> _dataQueue;
    /// <summary>
    /// Extended data chunks paired with their data type code, written by HandleExtendedDataAsync.
    /// </summary>
    private readonly Channel<(uint DataType, ReadOnlyMemory<byte> Data)> _extendedDataQueue;
    /// <summary>
    /// Lets only one chunk at a time read the remote window, send and deduct, across both write
    /// methods.
    /// </summary>
    private readonly SemaphoreSlim _windowSemaphore = new(1, 1);
    /// <summary>
    /// Tail of a queued chunk that did not fit the caller's buffer; the next read serves it before
    /// the queue.
    /// </summary>
    private ReadOnlyMemory<byte> _pendingData;
    /// <summary>
    /// Either 0 or 1, switched with Interlocked.Exchange so that only one CloseAsync call sends the
    /// close message.
    /// </summary>
    private int _closeSent;
    /// <summary>
    /// Set by the first DisposeAsync call so that later calls return at once.
    /// </summary>
    private bool _disposed;

    #region Events

    /// <inheritdoc />
    public event EventHandler<ChannelDataEventArgs>? DataReceived;

    /// <inheritdoc />
    public event EventHandler<ChannelExtendedDataEventArgs>? ExtendedDataReceived;

    /// <inheritdoc />
    public event EventHandler? EofReceived;

    /// <inheritdoc />
    public event EventHandler? Closed;

    /// <summary>
    /// Sends packet to transport.
    /// </summary>
    protected abstract ValueTask SendToTransportAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default);

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SshChannel"/> class.
    /// </summary>
    protected SshChannel(
        IChannelManager manager,
        uint localChannelId,
        string channelType,
        uint initialWindowSize,
        uint maxPacketSize)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        LocalChannelId = localChannelId;
        ChannelType = channelType ?? throw new ArgumentNullException(nameof(channelType));
        _localWindowSize = initialWindowSize;
        // This side's packet limit, also used as the threshold below which the local window is
        // topped up.
        MaxPacketSize = maxPacketSize;
        // Stays Initial until SetOpenConfirmed moves it to Open.
        _state = SshChannelState.Initial;

        // Create channels for incoming data
        _dataQueue = Channel.CreateUnbounded<ReadOnlyMemory<byte>>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = true
        });

        // Unbounded, so queuing never waits for readers. There is one writer (the handler) and
        // possibly several readers, as with the data queue.
        _extendedDataQueue = Channel.CreateUnbounded<(uint DataType, ReadOnlyMemory<byte> Data)>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = true
        });
    }

    #endregion

    #region ISshChannel Implementation

    /// <inheritdoc />
    public uint LocalChannelId { get; }

    /// <inheritdoc />
    public uint RemoteChannelId { get; protected set; }

    /// <inheritdoc />
    public string ChannelType { get; }

    /// <inheritdoc />
    public SshChannelState State
    {
        get
        {
            // Read and written under the same lock as the windows, so State can be checked from
            // any thread.
            lock (_stateLock)
            {
                return _state;
            }
        }
        protected set
        {
            lock (_stateLock)
            {
                _state = value;
            }
        }
    }

    /// <inheritdoc />
    public uint LocalWindowSize
    {
        get
        {
            lock (_stateLock)
            {
                return _localWindowSize;
            }
        }
    }

    /// <inheritdoc />
    public uint RemoteWindowSize
    {
        get
        {
            // Read under the lock because the receive path and the write methods change it
            // concurrently.
            lock (_stateLock)
            {
                return _remoteWindowSize;
            }
        }
    }

    /// <inheritdoc />
    public uint MaxPacketSize { get; }

    #endregion

    #region Internal State Management

    /// <summary>
    /// Sets the channel to open state with remote information.
    /// </summary>
    internal void SetOpenConfirmed(uint remoteChannelId, uint remoteWindowSize, uint remoteMaxPacketSize)
    {
        // The window, packet limit and Open state are set together under the lock, so no reader
        // sees Open without a window.
        RemoteChannelId = remoteChannelId;
        lock (_stateLock)
        {
            _remoteWindowSize = remoteWindowSize;
            _remoteMaxPacketSize = remoteMaxPacketSize;
            _state = SshChannelState.Open;
        }
    }

    /// <summary>
    /// Handles incoming data from remote.
    /// </summary>
    internal virtual async ValueTask HandleDataAsync(ReadOnlyMemory<byte> data)
    {
        // Update window size
        lock (_stateLock)
        {
            // Data beyond the granted window throws before anything is queued or counted.
            if (data.Length > _localWindowSize)
            {
                throw new SshChannelException(
                    $"Received data exceeds window size: {data.Length} > {_localWindowSize}",
                    LocalChannelId);
            }
            // Example: a window of 100000 and a 40000-byte chunk leave 60000.
            _localWindowSize -= (uint)data.Length;
        }

        // Queue the data
        await _dataQueue.Writer.WriteAsync(data).ConfigureAwait(false);

        // Notify event handlers
        DataReceived?.Invoke(this, new ChannelDataEventArgs(data));

        // Check if we need to adjust window
        if (_localWindowSize < MaxPacketSize)
        {
            // Example: with a MaxPacketSize of 65536, the 60000 left is below it, so one adjust
            // adds 2097152 and the window becomes 2157152. This runs after queuing, so the grant
            // follows the buffered data.
            await AdjustWindowAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handles incoming extended data (stderr).
    /// </summary>
    internal virtual async ValueTask HandleExtendedDataAsync(uint dataType, ReadOnlyMemory<byte> data)
    {
        // Extended data draws on the same local window as normal data.
        lock (_stateLock)
        {
            if (data.Length > _localWindowSize)
            {
                throw new SshChannelException(
                    $"Received extended data exceeds window size: {data.Length} > {_localWindowSize}",
                    LocalChannelId);
            }
            _localWindowSize -= (uint)data.Length;
        }

        // Queued with its type code so readers can tell the streams apart.
        await _extendedDataQueue.Writer.WriteAsync((dataType, data)).ConfigureAwait(false);
        ExtendedDataReceived?.Invoke(this, new ChannelExtendedDataEventArgs(dataType, data));

        if (_localWindowSize < MaxPacketSize)
        {
            await AdjustWindowAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handles window adjustment from remote.
    /// </summary>
    internal void HandleWindowAdjust(uint bytesToAdd)
    {
        // Only increases here; the write methods lower the counter as chunks go out.
        lock (_stateLock)
        {
            _remoteWindowSize += bytesToAdd;
        }
    }

    /// <summary>
    /// Handles EOF from remote.
    /// </summary>
    internal virtual void HandleEof()
    {
        // Only the peer's direction ends. The queues are completed so ReadAsync returns 0 once
        // drained, while the write methods still accept RemoteEof.
        State = SshChannelState.RemoteEof;
        _dataQueue.Writer.TryComplete();
        _extendedDataQueue.Writer.TryComplete();
        EofReceived?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Handles close from remote.
    /// </summary>
    internal virtual void HandleClose()
    {
        // Completing queues that EOF already completed does no harm, because TryComplete then
        // simply returns false.
        State = SshChannelState.Closed;
        _dataQueue.Writer.TryComplete();
        _extendedDataQueue.Writer.TryComplete();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Window Management

    /// <summary>
    /// Grants the peer a fixed 2097152 more bytes by sending a window adjust message.
    /// </summary>
    private async ValueTask AdjustWindowAsync()
    {
        const uint windowAdjustAmount = 2097152; // 2MB

        // Type byte, recipient id and amount: 1 + 4 + 4 = 9 bytes.
        var payloadBuffer = new byte[9]; // 1 byte msg type + 4 bytes channel ID + 4 bytes bytes to add
        var writer = new SshDataWriter(payloadBuffer);
        writer.WriteByte((byte)SshConnMessageType.ChannelWindowAdjust);
        // Addressed with the peer's id for the channel, not the local one.
        writer.WriteUInt32(RemoteChannelId);
        writer.WriteUInt32(windowAdjustAmount);

        await SendToTransportAsync(payloadBuffer).ConfigureAwait(false);

        lock (_stateLock)
        {
            // Raised only after the message is sent, so a failed send leaves the counter
            // unchanged.
            _localWindowSize += windowAdjustAmount;
        }
    }

    #endregion

    #region Data Transfer

    /// <inheritdoc />
    public virtual async ValueTask<int> ReadAsync(
        Memory<byte> buffer,
        CancellationToken ct = default)
    {
        // Data queued before EOF/CLOSE is still served; the completed queue then yields 0.
        // Serve data left over from a previous read first
        lock (_stateLock)
        {
            if (!_pendingData.IsEmpty)
            {
                // Example: 6 bytes pending and a 4-byte buffer return 4 and leave 2 pending.
                var pendingCount = Math.Min(_pendingData.Length, buffer.Length);
                _pendingData.Slice(0, pendingCount).CopyTo(buffer);
                _pendingData = _pendingData.Slice(pendingCount);
                return pendingCount;
            }
        }

        try
        {
            // Returns false once the queue is completed and empty, which gives the end-of-stream
            // 0. Cancellation escapes this method as OperationCanceledException.
            if (await _dataQueue.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                // TryRead can fail when another reader took the item first; that case also returns
                // 0.
                if (_dataQueue.Reader.TryRead(out var data))
                {
                    // Example: a 10-byte chunk read into a 4-byte buffer copies 4, keeps 6 in
                    // _pendingData and returns 4.
                    var bytesToCopy = Math.Min(data.Length, buffer.Length);
                    data.Slice(0, bytesToCopy).CopyTo(buffer);

                    // If we didn't consume all data, keep the rest for the next read
                    if (bytesToCopy < data.Length)
                    {
                        lock (_stateLock)
                        {
                            _pendingData = data.Slice(bytesToCopy);
                        }
                    }

                    return bytesToCopy;
                }
            }
            return 0;
        }
        catch (ChannelClosedException)
        {
            // A queue completed with an error also reads as end of stream.
            return 0;
        }
    }

    /// <inheritdoc />
    public virtual async ValueTask WriteAsync(
        ReadOnlyMemory<byte> data,
        CancellationToken ct = default)
    {
        // The peer's EOF ends only its own direction (RFC 4254 §5.3): writing stays allowed
        if (State != SshChannelState.Open && State != SshChannelState.RemoteEof)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Split data into chunks respecting MaxPacketSize and RemoteWindowSize
        var offset = 0;
        // Empty data sends nothing.
        while (offset < data.Length)
        {
            // The semaphore is taken per chunk, not per call, so chunks from concurrent writers
            // can interleave between iterations.
            await _windowSemaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                uint remoteWindow;
                lock (_stateLock)
                {
                    remoteWindow = _remoteWindowSize;
                }

                // Wait for window to become available if needed
                while (remoteWindow == 0)
                {
                    // Polls every 10 ms until HandleWindowAdjust raises the window. Cancellation
                    // ends the wait with OperationCanceledException.
                    await Task.Delay(10, ct).ConfigureAwait(false);
                    lock (_stateLock)
                    {
                        remoteWindow = _remoteWindowSize;
                    }
                }

                // Calculate chunk size
                var maxChunkSize = Math.Min(_remoteMaxPacketSize, remoteWindow);
                // Example: 100000 bytes with a packet limit of 32768 and a window of 50000 go out
                // as 32768, then 17232, then the loop waits until the peer adds window.
                var chunkSize = (int)Math.Min(maxChunkSize, (uint)(data.Length - offset));

                // Send data packet
                var payloadBuffer = new byte[9 + chunkSize]; // 1 byte msg type + 4 bytes channel ID + 4 bytes string length + chunk
                var writer = new SshDataWriter(payloadBuffer);
                writer.WriteByte((byte)SshConnMessageType.ChannelData);
                writer.WriteUInt32(RemoteChannelId);
                // The chunk follows the type byte and recipient id as a length-prefixed string.
                writer.WriteString(data.Slice(offset, chunkSize).Span);

                await SendToTransportAsync(payloadBuffer, ct).ConfigureAwait(false);

                // Update remote window size
                lock (_stateLock)
                {
                    // Deducted only after a successful send; holding the semaphore keeps another
                    // chunk from using the old value meanwhile.
                    _remoteWindowSize -= (uint)chunkSize;
                }

                offset += chunkSize;
            }
            finally
            {
                // Released even when sending throws, so later writers are not blocked.
                _windowSemaphore.Release();
            }
        }
    }

    /// <inheritdoc />
    public virtual async ValueTask WriteExtendedAsync(
        uint dataType,
        ReadOnlyMemory<byte> data,
        CancellationToken ct = default)
    {
        // Same state rule and chunking as WriteAsync, with a data type code added to each packet.
        if (State != SshChannelState.Open && State != SshChannelState.RemoteEof)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Similar to WriteAsync but with extended data
        var offset = 0;
        while (offset < data.Length)
        {
            await _windowSemaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                uint remoteWindow;
                lock (_stateLock)
                {
                    remoteWindow = _remoteWindowSize;
                }

                while (remoteWindow == 0)
                {
                    await Task.Delay(10, ct).ConfigureAwait(false);
                    lock (_stateLock)
                    {
                        remoteWindow = _remoteWindowSize;
                    }
                }

                var maxChunkSize = Math.Min(_remoteMaxPacketSize, remoteWindow);
                var chunkSize = (int)Math.Min(maxChunkSize, (uint)(data.Length - offset));

                // The extra 4 bytes carry the data type code ahead of the length-prefixed chunk.
                var payloadBuffer = new byte[13 + chunkSize]; // 1 byte msg type + 4 bytes channel ID + 4 bytes data type + 4 bytes string length + chunk
                var writer = new SshDataWriter(payloadBuffer);
                writer.WriteByte((byte)SshConnMessageType.ChannelExtendedData);
                writer.WriteUInt32(RemoteChannelId);
                writer.WriteUInt32(dataType);
                writer.WriteString(data.Slice(offset, chunkSize).Span);

                await SendToTransportAsync(payloadBuffer, ct).ConfigureAwait(false);

                lock (_stateLock)
                {
                    // Extended chunks use up the same remote window as normal data.
                    _remoteWindowSize -= (uint)chunkSize;
                }

                offset += chunkSize;
            }
            finally
            {
                _windowSemaphore.Release();
            }
        }
    }

    /// <inheritdoc />
    public virtual async ValueTask SendEofAsync(CancellationToken ct = default)
    {
        // Sends EOF in the Open, RemoteEof and LocalClose states; Closed and an earlier EOF return
        // without sending.
        if (State == SshChannelState.Closed || State == SshChannelState.LocalEof)
            return;

        var payloadBuffer = new byte[5]; // 1 byte msg type + 4 bytes channel ID
        var writer = new SshDataWriter(payloadBuffer);
        writer.WriteByte((byte)SshConnMessageType.ChannelEof);
        writer.WriteUInt32(RemoteChannelId);

        await SendToTransportAsync(payloadBuffer, ct).ConfigureAwait(false);
        // Set after the send, so a failed send leaves the state unchanged. From here the write
        // methods reject further data.
        State = SshChannelState.LocalEof;
    }

    /// <inheritdoc />
    public virtual async ValueTask CloseAsync(CancellationToken ct = default)
    {
        // One CLOSE per channel, also when the peer's EOF overwrote LocalClose or its CLOSE is answered at the same time:
        // a second one would name a channel the peer has already freed
        if (State == SshChannelState.Closed || Interlocked.Exchange(ref _closeSent, 1) != 0)
            return;

        // Set before sending, so writes that start meanwhile are rejected.
        State = SshChannelState.LocalClose;

        var payloadBuffer = new byte[5]; // 1 byte msg type + 4 bytes channel ID
        var writer = new SshDataWriter(payloadBuffer);
        writer.WriteByte((byte)SshConnMessageType.ChannelClose);
        writer.WriteUInt32(RemoteChannelId);

        // The channel becomes Closed only when HandleClose processes the peer's close.
        await SendToTransportAsync(payloadBuffer, ct).ConfigureAwait(false);
    }

    #endregion

    #region IAsyncDisposable Implementation

    /// <inheritdoc />
    public virtual async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;

        try
        {
            // CloseAsync returns early by itself if a close was already sent, so this covers a
            // channel that is closing but not yet confirmed.
            if (State != SshChannelState.Closed)
            {
                await CloseAsync().ConfigureAwait(false);

                // Wait for channel to close (with timeout)
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                // Polls every 10 ms for HandleClose to set Closed, giving up after 500 ms.
                try
                {
                    while (State != SshChannelState.Closed && !cts.Token.IsCancellationRequested)
                    {
                        await Task.Delay(10, cts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Timeout waiting for close, proceed with cleanup anyway
                }
            }
        }
        catch
        {
            // Suppress errors during disposal
        }

        try
        {
            // Completing the queues here wakes readers that are still waiting; they then get 0.
            _dataQueue.Writer.TryComplete();
        }
        catch
        {
            // Suppress errors during disposal
        }

        try
        {
            _extendedDataQueue.Writer.TryComplete();
        }
        catch
        {
            // Suppress errors during disposal
        }

        // Disposed last, after the close attempt and the queue completion.
        _windowSemaphore.Dispose();
    }

    #endregion
}
