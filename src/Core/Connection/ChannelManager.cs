/*
 * Multiplexes SSH connection-layer traffic over one transport. Callers open session or
 * direct-tcpip channels and send channel or global requests, while the background loop started by
 * Start reads each packet and routes it by message type to the channel or pending waiter it
 * concerns. Operations that need an answer park a TaskCompletionSource, keyed by local channel id
 * for opens and channel requests or queued in FIFO order for global requests, and the receive loop
 * completes it when the matching reply arrives. Local ids for outgoing and peer-initiated opens
 * come from one shared counter. DisposeAsync stops the loop, waits for it, then disposes each
 * remaining channel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaltaBex.Common;
using ZaltaBex.Connection;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Connection;

/// <summary>
/// SSH-CONN RFC 4254 channel manager.
/// </summary>
public sealed class ChannelManager : IChannelManager, IAsyncDisposable
{
    private readonly ISshTransport _transport;
    /// <summary>
    /// Live channels keyed by local channel id. The receive loop looks up every channel-addressed
    /// packet here, so a channel must be added before its open is sent.
    /// </summary>
    private readonly ConcurrentDictionary<uint, SshChannel> _channels = new();
    /// <summary>
    /// Pending outgoing opens keyed by local id. CHANNEL_OPEN_CONFIRMATION completes an entry with
    /// true and CHANNEL_OPEN_FAILURE completes it with false.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<bool>> _channelOpenCompletions = new();
    /// <summary>
    /// Tracks at most one want-reply request waiter per channel, because assigning a new waiter
    /// replaces the previous entry for that id.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<bool>> _requestCompletions = new();
    /// <summary>
    /// Waiters for global requests in the order they were sent. REQUEST_SUCCESS and REQUEST_FAILURE
    /// carry no id, so each reply completes the oldest waiter.
    /// </summary>
    private readonly ConcurrentQueue<TaskCompletionSource<uint>> _globalRequestCompletions = new();
    /// <summary>
    /// Makes enqueue-then-send one step, so queue order matches the order in which requests reach
    /// the transport.
    /// </summary>
    private readonly SemaphoreSlim _globalRequestLock = new(1, 1);
    /// <summary>
    /// Incremented before use, so the first id handed out is 1.
    /// </summary>
    private int _nextLocalChannelId;
    private Task? _receiveTask;
    private readonly CancellationTokenSource _disposeCts = new();
    private bool _disposed;
    private bool _started;

    private const uint DefaultInitialWindowSize = 2097152; // 2MB
    private const uint DefaultMaxPacketSize = 32768; // 32KB

    /// <summary>
    /// Raised on the receive loop for each peer CHANNEL_OPEN. Handlers must set their decision on
    /// the args synchronously, because Accept is read as soon as the invoke returns.
    /// </summary>
    public event EventHandler<ChannelOpenRequestEventArgs>? ChannelOpenRequested;

    public ChannelManager(ISshTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    /// <summary>
    /// Starts the background receive loop.
    /// </summary>
    public void Start()
    {
        // Second and later calls return without starting another loop.
        if (_started) return;
        _started = true;
        _receiveTask = Task.Run(ReceiveLoopAsync);
    }

    public int ActiveChannelCount => _channels.Count;
    public IEnumerable<ISshChannel> Channels => _channels.Values;

    public async ValueTask<ISessionChannel> OpenSessionChannelAsync(CancellationToken ct = default)
    {
        // Interlocked keeps ids unique across concurrent opens and across the receive loop's own
        // allocations for peer-opened channels.
        var localChannelId = (uint)Interlocked.Increment(ref _nextLocalChannelId);

        var channel = new SessionChannelImpl(
            this,
            _transport,
            localChannelId,
            DefaultInitialWindowSize,
            DefaultMaxPacketSize);

        // Registered before the open is sent, so a confirmation that arrives before
        // SendChannelOpenAsync resumes still finds the channel.
        _channels[localChannelId] = channel;

        try
        {
            await SendChannelOpenAsync(channel, "session", ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
            return channel;
        }
        catch
        {
            // On a send error, a rejection (SshChannelException) or a cancellation, the channel is
            // dropped so the table does not keep a channel that never opened.
            _channels.TryRemove(localChannelId, out _);
            throw;
        }
    }

    public async ValueTask<ISshChannel> OpenDirectTcpChannelAsync(
        string host,
        int port,
        string originatorIp = "127.0.0.1",
        int originatorPort = 0,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(host))
            throw new ArgumentNullException(nameof(host));

        var localChannelId = (uint)Interlocked.Increment(ref _nextLocalChannelId);

        var channel = new DirectTcpChannelImpl(
            this,
            _transport,
            localChannelId,
            DefaultInitialWindowSize,
            DefaultMaxPacketSize,
            host,
            port,
            originatorIp,
            originatorPort);

        _channels[localChannelId] = channel;

        try
        {
            // Build extended data
            var buffer = new byte[4 + System.Text.Encoding.UTF8.GetByteCount(host) + 4 + 4 + System.Text.Encoding.UTF8.GetByteCount(originatorIp) + 4];
            var writer = new SshDataWriter(buffer);
            writer.WriteString(host);
            writer.WriteUInt32((uint)port);
            writer.WriteString(originatorIp);
            writer.WriteUInt32((uint)originatorPort);

            await SendChannelOpenAsync(channel, "direct-tcpip", buffer, ct).ConfigureAwait(false);
            return channel;
        }
        catch
        {
            _channels.TryRemove(localChannelId, out _);
            throw;
        }
    }

    public async ValueTask<uint> RequestRemoteForwardingAsync(string bindAddress, uint bindPort, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(bindAddress))
            throw new ArgumentNullException(nameof(bindAddress));

        var data = new byte[4 + System.Text.Encoding.UTF8.GetByteCount(bindAddress) + 4];
        var writer = new SshDataWriter(data);
        writer.WriteString(bindAddress);
        writer.WriteUInt32(bindPort);

        // wantReply is always true here, because the reply carries either failure or the port the
        // server bound.
        var reply = await SendGlobalRequestForReplyAsync("tcpip-forward", true, data, ct).ConfigureAwait(false);
        // RFC 4254 §7.1: if bindPort == 0, the server picks a port and returns it in its success reply.
        if (reply == 0) return 0;
        // A reply of 0 means failure. With a fixed port the caller's own port is returned, because
        // the reply value is then only the success marker 1. With port 0 the server-assigned port
        // is returned.
        return bindPort == 0 ? reply : bindPort;
    }

    public async ValueTask<bool> CancelRemoteForwardingAsync(string bindAddress, uint bindPort, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(bindAddress))
            throw new ArgumentNullException(nameof(bindAddress));

        var data = new byte[4 + System.Text.Encoding.UTF8.GetByteCount(bindAddress) + 4];
        var writer = new SshDataWriter(data);
        writer.WriteString(bindAddress);
        writer.WriteUInt32(bindPort);

        // True on REQUEST_SUCCESS and false on REQUEST_FAILURE.
        return await SendGlobalRequestAsync("cancel-tcpip-forward", true, data, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Collapses the numeric reply to a flag: 0 (failure) becomes false, and any port or the marker
    /// 1 becomes true. Without wantReply the result is always true once the packet is sent.
    /// </summary>
    public async ValueTask<bool> SendGlobalRequestAsync(string requestName, bool wantReply, ReadOnlyMemory<byte> data = default, CancellationToken ct = default)
        => await SendGlobalRequestForReplyAsync(requestName, wantReply, data, ct).ConfigureAwait(false) != 0;

    // Returns 0 on failure, else the leading uint32 of the success reply (the bound port of "tcpip-forward") or 1.
    private async ValueTask<uint> SendGlobalRequestForReplyAsync(string requestName, bool wantReply, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(requestName))
            throw new ArgumentNullException(nameof(requestName));

        // The 5 covers the type byte and the name's 4-byte length prefix, then the boolean byte,
        // then the raw data. "tcpip-forward" with 15 data bytes gives 5+13+1+15 = 34 bytes.
        var buffer = new byte[5 + requestName.Length + 1 + data.Length];
        var writer = new SshDataWriter(buffer);
        writer.WriteByte((byte)SshConnMessageType.GlobalRequest);
        writer.WriteString(requestName);
        writer.WriteBoolean(wantReply);
        if (!data.IsEmpty)
            writer.WriteRaw(data.Span);

        // No waiter is queued for fire-and-forget requests, because the peer sends no reply that
        // could dequeue one.
        if (!wantReply)
        {
            await _transport.SendPacketAsync(buffer, ct).ConfigureAwait(false);
            // 1 stands for success, so SendGlobalRequestAsync reports true.
            return 1;
        }

        // Replies come in request order (RFC 4254 §4): queue each waiter as its request is sent.
        var tcs = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _globalRequestLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Enqueued before sending and inside the lock, so a fast reply always finds its waiter
            // and two concurrent senders cannot swap queue order.
            _globalRequestCompletions.Enqueue(tcs);
            await _transport.SendPacketAsync(buffer, ct).ConfigureAwait(false);
        }
        finally
        {
            _globalRequestLock.Release();
        }

        // Cancellation only abandons the wait. The waiter stays queued and is later consumed by
        // its own reply, which keeps the replies that follow matched to their requests.
        using var cts = ct.Register(() => tcs.TrySetCanceled(ct));
        return await tcs.Task.ConfigureAwait(false);
    }

    private async ValueTask SendChannelOpenAsync(SshChannel channel, string channelType, ReadOnlyMemory<byte> extraData, CancellationToken ct)
    {
        // Build: byte type + string channelType + uint32 senderChannel + uint32 initialWindowSize + uint32 maxPacketSize + extra data
        var buffer = new byte[5 + channelType.Length + 4 + 4 + 4 + extraData.Length];
        // The 5 covers the type byte and the channel type's 4-byte length prefix, followed by
        // three uint32s and the extra data. "session" with no extra data gives 5+7+12 = 24 bytes.
        var writer = new SshDataWriter(buffer);
        writer.WriteByte((byte)SshConnMessageType.ChannelOpen);
        writer.WriteString(channelType);
        writer.WriteUInt32(channel.LocalChannelId);
        // The peer takes our window size and maximum packet size as limits on what it may send us.
        writer.WriteUInt32(channel.LocalWindowSize);
        writer.WriteUInt32(channel.MaxPacketSize);
        if (!extraData.IsEmpty)
            writer.WriteRaw(extraData.Span);

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a confirmation that arrives immediately can complete it.
        _channelOpenCompletions[channel.LocalChannelId] = tcs;

        try
        {
            await _transport.SendPacketAsync(buffer, ct).ConfigureAwait(false);

            // Cancellation faults the wait with TaskCanceledException. The finally block still
            // removes the entry, so a late confirmation finds no waiter.
            using var cts = ct.Register(() => tcs.TrySetCanceled(ct));
            var success = await tcs.Task.ConfigureAwait(false);
            // A result of false comes from HandleChannelOpenFailure, which has already removed the
            // channel from the table.
            if (!success)
                throw new SshChannelException("Channel open failed", channel.LocalChannelId);
        }
        finally
        {
            // Removed on every path, so the dictionary holds only opens still in flight.
            _channelOpenCompletions.TryRemove(channel.LocalChannelId, out _);
        }
    }

    internal async ValueTask<bool> SendChannelRequestAsync(
        uint localChannelId,
        string requestType,
        bool wantReply,
        ReadOnlyMemory<byte> data,
        CancellationToken ct)
    {
        // The request is addressed to the peer's id for this channel, taken from the tracked
        // entry. An unknown local id throws before anything is sent.
        if (!_channels.TryGetValue(localChannelId, out var channel))
            throw new SshChannelException("Channel not found", localChannelId);

        // The 5+4 covers the type byte, the recipient uint32 and the request type's length prefix,
        // followed by the name, the boolean and the raw data. "exec" with 12 data bytes gives
        // 5+4+4+1+12 = 26 bytes.
        var buffer = new byte[5 + 4 + requestType.Length + 1 + data.Length];

        var writer = new SshDataWriter(buffer);
        writer.WriteByte((byte)SshConnMessageType.ChannelRequest);
        writer.WriteUInt32(channel.RemoteChannelId);
        writer.WriteString(requestType);
        writer.WriteBoolean(wantReply);
        if (!data.IsEmpty)
            writer.WriteRaw(data.Span);

        if (!wantReply)
        {
            await _transport.SendPacketAsync(buffer, ct).ConfigureAwait(false);
            return true;
        }

        // Use TCS per channel to avoid races — assign TCS BEFORE sending request; the caller's continuation
        // must not run on (and block) the receive loop
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Keyed by local id, because CHANNEL_SUCCESS and CHANNEL_FAILURE name our id as their
        // recipient.
        _requestCompletions[localChannelId] = tcs;

        try
        {
            await _transport.SendPacketAsync(buffer, ct).ConfigureAwait(false);

            // As with opens, cancellation ends the wait and the finally drops the entry, so a
            // reply that arrives later matches nothing.
            using var cts = ct.Register(() => tcs.TrySetCanceled(ct));
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _requestCompletions.TryRemove(localChannelId, out _);
        }
    }

    /// <summary>
    /// Runs until disposal or a transport error. Packets are handled one at a time, so each awaited
    /// handler, including a channel's data handling, holds up every later packet until it finishes.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        try
        {
            while (!_disposeCts.Token.IsCancellationRequested)
            {
                var packet = await _transport.ReceivePacketAsync(_disposeCts.Token).ConfigureAwait(false);
                await HandlePacketAsync(packet).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            // Connection closed or broken: no reply will come to what still waits for one
            foreach (var channel in _channels.Values)
                channel.HandleClose();
            // Faults pending opens and requests with the exception the loop caught, so callers
            // learn why rather than waiting forever.
            foreach (var tcs in _channelOpenCompletions.Values)
                tcs.TrySetException(ex);
            foreach (var tcs in _requestCompletions.Values)
                tcs.TrySetException(ex);
            // The queue is drained so every pending global request fails, not only the oldest.
            while (_globalRequestCompletions.TryDequeue(out var tcs))
                tcs.TrySetException(ex);
        }
    }

    private async ValueTask HandlePacketAsync(SshPacket packet)
    {
        // PayloadWithoutType starts after the message-type byte, so each handler reads from its
        // first field onward.
        var reader = new SshDataReader(packet.PayloadWithoutType.Span);
        // Message types not listed below fall through the switch and get no response.
        var msgType = (SshConnMessageType)packet.MessageType;

        switch (msgType)
        {
            case SshConnMessageType.ChannelOpenConfirmation:
                HandleChannelOpenConfirmation(ref reader);
                break;

            case SshConnMessageType.ChannelOpenFailure:
                HandleChannelOpenFailure(ref reader);
                break;

            case SshConnMessageType.ChannelWindowAdjust:
                HandleChannelWindowAdjust(ref reader);
                break;

            case SshConnMessageType.ChannelData:
                {
                    var recipientChannel = reader.ReadUInt32();
                    var data = reader.ReadStringAsSpan();
                    // ToArray copies the data because the span points into the packet and cannot
                    // be held across the await.
                    await HandleChannelDataAsync(recipientChannel, data.ToArray()).ConfigureAwait(false);
                    break;
                }

            case SshConnMessageType.ChannelExtendedData:
                {
                    var recipientChannel = reader.ReadUInt32();
                    var dataType = reader.ReadUInt32();
                    var data = reader.ReadStringAsSpan();
                    await HandleChannelExtendedDataAsync(recipientChannel, dataType, data.ToArray()).ConfigureAwait(false);
                    break;
                }

            case SshConnMessageType.ChannelEof:
                HandleChannelEof(ref reader);
                break;

            case SshConnMessageType.ChannelClose:
                await HandleChannelCloseAsync(reader.ReadUInt32()).ConfigureAwait(false);
                break;

            case SshConnMessageType.ChannelRequest:
                {
                    var recipientChannel = reader.ReadUInt32();
                    var requestType = reader.ReadString();
                    var wantReply = reader.ReadBoolean();
                    // The rest of the payload is copied, so the type-specific fields can be parsed
                    // after the await.
                    var requestData = reader.ReadRemainingBytes().ToArray();
                    await HandleChannelRequestAsync(recipientChannel, requestType, wantReply, requestData).ConfigureAwait(false);
                    break;
                }

            case SshConnMessageType.ChannelSuccess:
                HandleChannelSuccess(ref reader);
                break;

            case SshConnMessageType.ChannelFailure:
                HandleChannelFailure(ref reader);
                break;

            case SshConnMessageType.ChannelOpen:
                {
                    var channelType = reader.ReadString();
                    var senderChannel = reader.ReadUInt32();
                    var initialWindowSize = reader.ReadUInt32();
                    var maxPacketSize = reader.ReadUInt32();
                    var extraData = reader.ReadRemainingBytes().ToArray(); // type-specific fields, not wrapped in a string
                    await HandleChannelOpenAsync(channelType, senderChannel, initialWindowSize, maxPacketSize, extraData).ConfigureAwait(false);
                    break;
                }

            case SshConnMessageType.RequestSuccess:
                HandleRequestSuccess(ref reader);
                break;

            case SshConnMessageType.RequestFailure:
                HandleRequestFailure();
                break;
        }
    }

    /// <summary>
    /// Stores the peer's id, window and packet limit on the channel before waking the opener, so
    /// the caller resumes with a channel it can send on.
    /// </summary>
    private void HandleChannelOpenConfirmation(ref SshDataReader reader)
    {
        var recipientChannel = reader.ReadUInt32();
        var senderChannel = reader.ReadUInt32();
        var initialWindowSize = reader.ReadUInt32();
        var maxPacketSize = reader.ReadUInt32();

        if (_channels.TryGetValue(recipientChannel, out var channel))
        {
            channel.SetOpenConfirmed(senderChannel, initialWindowSize, maxPacketSize);
            // Confirmations for ids that are not tracked are dropped.
            if (_channelOpenCompletions.TryGetValue(recipientChannel, out var tcs))
                tcs.TrySetResult(true);
        }
    }

    private void HandleChannelOpenFailure(ref SshDataReader reader)
    {
        var recipientChannel = reader.ReadUInt32();
        // The reason code and description are read past but not passed on, so the opener only
        // learns that the open failed.
        var reasonCode = reader.ReadUInt32();
        var description = reader.ReadString();

        if (_channelOpenCompletions.TryGetValue(recipientChannel, out var tcs))
            tcs.TrySetResult(false);

        // Removing the channel here leaves nothing for the opener's catch block to remove.
        _channels.TryRemove(recipientChannel, out _);
    }

    private void HandleChannelWindowAdjust(ref SshDataReader reader)
    {
        var recipientChannel = reader.ReadUInt32();
        var bytesToAdd = reader.ReadUInt32();

        // The peer grants more send window. Adjustments for channels that are not tracked are
        // skipped.
        if (_channels.TryGetValue(recipientChannel, out var channel))
            channel.HandleWindowAdjust(bytesToAdd);
    }

    private async ValueTask HandleChannelDataAsync(uint recipientChannel, byte[] data)
    {
        if (_channels.TryGetValue(recipientChannel, out var channel))
            await channel.HandleDataAsync(data).ConfigureAwait(false);
    }

    private async ValueTask HandleChannelExtendedDataAsync(uint recipientChannel, uint dataType, byte[] data)
    {
        if (_channels.TryGetValue(recipientChannel, out var channel))
            await channel.HandleExtendedDataAsync(dataType, data).ConfigureAwait(false);
    }

    private void HandleChannelEof(ref SshDataReader reader)
    {
        var recipientChannel = reader.ReadUInt32();
        if (_channels.TryGetValue(recipientChannel, out var channel))
            channel.HandleEof();
    }

    private async ValueTask HandleChannelCloseAsync(uint recipientChannel)
    {
        if (_channels.TryGetValue(recipientChannel, out var channel))
        {
            // RFC 4254 §5.3: answer the peer's CLOSE with our own unless we sent one already
            await channel.CloseAsync().ConfigureAwait(false);
            // After our CLOSE is sent, local close handling runs and the id is freed from the
            // table. A CLOSE for an unknown id is ignored.
            channel.HandleClose();
            _channels.TryRemove(recipientChannel, out _);
        }
    }

    private async ValueTask HandleChannelRequestAsync(uint recipientChannel, string requestType, bool wantReply, byte[] requestData)
    {
        if (!_channels.TryGetValue(recipientChannel, out var channel))
            return;

        // Stays false for any request type not handled below and for channels that are not
        // sessions, which produces CHANNEL_FAILURE when a reply is wanted.
        var success = false;

        // Handle specific requests (exit-status, exit-signal, etc.)
        if (channel is SessionChannel session)
        {
            switch (requestType)
            {
                case "exit-status":
                    {
                        var reader = new SshDataReader(requestData);
                        var exitCode = reader.ReadUInt32();
                        // The cast wraps values above int.MaxValue, so an exit status of
                        // 4294967295 is reported as -1.
                        session.HandleExitStatus((int)exitCode);
                        success = true;
                        break;
                    }
                case "exit-signal":
                    {
                        var reader = new SshDataReader(requestData);
                        // The exit-signal payload carries the signal name, the core-dumped flag
                        // and the error message. The trailing language tag is not read.
                        var signal = reader.ReadString();
                        var coreDump = reader.ReadBoolean();
                        var message = reader.ReadString();
                        session.HandleExitSignal(signal, coreDump, message);
                        success = true;
                        break;
                    }
            }
        }

        // Send response if wantReply
        if (wantReply)
        {
            // 5 bytes: the type byte plus the peer's uint32 channel id.
            var responseBuffer = new byte[5];
            var responseWriter = new SshDataWriter(responseBuffer);
            responseWriter.WriteByte(success ? (byte)SshConnMessageType.ChannelSuccess : (byte)SshConnMessageType.ChannelFailure);
            responseWriter.WriteUInt32(channel.RemoteChannelId);

            // Sent without a cancellation token. The receive loop waits for this send before it
            // reads the next packet.
            await _transport.SendPacketAsync(responseBuffer).ConfigureAwait(false);
        }
    }

    private void HandleChannelSuccess(ref SshDataReader reader)
    {
        var recipientChannel = reader.ReadUInt32();
        // Only want-reply requests register a waiter, so replies for channels with none are
        // dropped.
        if (_requestCompletions.TryGetValue(recipientChannel, out var tcs))
            tcs.TrySetResult(true);
    }

    private void HandleChannelFailure(ref SshDataReader reader)
    {
        var recipientChannel = reader.ReadUInt32();
        if (_requestCompletions.TryGetValue(recipientChannel, out var tcs))
            tcs.TrySetResult(false);
    }

    private async ValueTask HandleChannelOpenAsync(string channelType, uint senderChannel, uint initialWindowSize, uint maxPacketSize, ReadOnlyMemory<byte> extraData)
    {
        // Raise event for server to decide whether to accept
        var args = new ChannelOpenRequestEventArgs(channelType, senderChannel, initialWindowSize, maxPacketSize, extraData);
        // Handlers run synchronously on the receive loop. With no subscriber, the args keep the
        // values they were constructed with.
        ChannelOpenRequested?.Invoke(this, args);

        if (args.Accept)
        {
            // Peer-opened channels draw ids from the same counter as local opens, so the two never
            // collide.
            var localChannelId = (uint)Interlocked.Increment(ref _nextLocalChannelId);

            SshChannel channel;
            if (channelType == "forwarded-tcpip")
            {
                // The forwarded-tcpip extra data holds the connected address and port, then the
                // originator address and port.
                var reader = new SshDataReader(extraData.Span);
                var connectedAddress = reader.ReadString();
                var connectedPort = reader.ReadUInt32();
                var originatorAddress = reader.ReadString();
                var originatorPort = reader.ReadUInt32();

                channel = new ForwardedTcpChannelImpl(
                    this,
                    _transport,
                    localChannelId,
                    DefaultInitialWindowSize,
                    DefaultMaxPacketSize,
                    connectedAddress,
                    (int)connectedPort,
                    originatorAddress,
                    (int)originatorPort);
            }
            else
            {
                // Every other channel type gets a channel that passes its packets straight to the
                // transport.
                channel = new GenericChannelImpl(
                    this,
                    _transport,
                    localChannelId,
                    channelType,
                    DefaultInitialWindowSize,
                    DefaultMaxPacketSize);
            }

            // The peer's id and limits come from its CHANNEL_OPEN, so the channel is usable as
            // soon as it is tracked.
            channel.SetOpenConfirmed(senderChannel, initialWindowSize, maxPacketSize);
            _channels[localChannelId] = channel;

            // Send Channel Open Confirmation
            var confirmationBuffer = new byte[17];
            // 17 bytes: the type byte plus four uint32 fields.
            var confirmationWriter = new SshDataWriter(confirmationBuffer);
            confirmationWriter.WriteByte((byte)SshConnMessageType.ChannelOpenConfirmation);
            confirmationWriter.WriteUInt32(senderChannel);              // recipient (remote channel ID)
            confirmationWriter.WriteUInt32(localChannelId);             // sender (local channel ID)
            confirmationWriter.WriteUInt32(DefaultInitialWindowSize);
            confirmationWriter.WriteUInt32(DefaultMaxPacketSize);

            await _transport.SendPacketAsync(confirmationBuffer).ConfigureAwait(false);
            // Handlers receive the channel only after the confirmation has been sent.
            args.SetAcceptedChannel(channel);
        }
        else
        {
            var failureMessage = args.RejectMessage ?? "Channel open rejected";
            // 17 fixed bytes (type byte, two uint32s and two string length prefixes) plus the
            // UTF-8 message. The default 21-character message gives 38 bytes.
            var failureBuffer = new byte[5 + 4 + 4 + System.Text.Encoding.UTF8.GetByteCount(failureMessage) + 4 + 0];
            var failureWriter = new SshDataWriter(failureBuffer);
            failureWriter.WriteByte((byte)SshConnMessageType.ChannelOpenFailure);
            failureWriter.WriteUInt32(senderChannel);
            failureWriter.WriteUInt32(args.RejectReason);
            failureWriter.WriteString(failureMessage);
            failureWriter.WriteString(""); // language tag

            await _transport.SendPacketAsync(failureBuffer).ConfigureAwait(false);
        }
    }

    private void HandleRequestSuccess(ref SshDataReader reader)
    {
        // Completes the oldest waiter. A leading uint32, such as the port assigned by
        // tcpip-forward, is clamped to at least 1 so that 0 is never taken for failure. A reply
        // shorter than 4 bytes yields 1.
        if (_globalRequestCompletions.TryDequeue(out var tcs))
            tcs.TrySetResult(reader.Remaining >= 4 ? Math.Max(1u, reader.ReadUInt32()) : 1u);
    }

    private void HandleRequestFailure()
    {
        // 0 marks failure. A reply with no queued waiter is ignored.
        if (_globalRequestCompletions.TryDequeue(out var tcs))
            tcs.TrySetResult(0);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        // Signals the receive loop to stop. The loop checks this token before each read and passes
        // it to ReceivePacketAsync.
        _disposeCts.Cancel();

        if (_receiveTask != null)
        {
            try
            {
                await _receiveTask.ConfigureAwait(false);
            }
            catch
            {
                // Ignore errors during shutdown
            }
        }

        // Close all channels
        foreach (var channel in _channels.Values.ToArray())
        {
            // Iterates over a snapshot array so the table can change while channels are being
            // disposed.
            await channel.DisposeAsync().ConfigureAwait(false);
        }

        _channels.Clear();
        _disposeCts.Dispose();
    }

    // Concrete channel implementations
    private sealed class SessionChannelImpl : SessionChannel
    {
        /// <summary>
        /// Adds nothing to its base class. It gives ChannelManager a concrete session channel type
        /// it can construct.
        /// </summary>
        public SessionChannelImpl(
            ChannelManager manager,
            ISshTransport transport,
            uint localChannelId,
            uint initialWindowSize,
            uint maxPacketSize)
            : base(manager, transport, localChannelId, initialWindowSize, maxPacketSize)
        {
        }
    }

    /// <summary>
    /// Adds nothing to its base class. It gives ChannelManager a concrete direct-tcpip channel type
    /// it can construct.
    /// </summary>
    private sealed class DirectTcpChannelImpl : DirectTcpChannel
    {
        public DirectTcpChannelImpl(
            ChannelManager manager,
            ISshTransport transport,
            uint localChannelId,
            uint initialWindowSize,
            uint maxPacketSize,
            string host,
            int port,
            string originatorIp,
            int originatorPort)
            : base(manager, transport, localChannelId, initialWindowSize, maxPacketSize, host, port, originatorIp, originatorPort)
        {
        }
    }

    /// <summary>
    /// Adds nothing to its base class. It is used for accepted peer opens of type forwarded-tcpip.
    /// </summary>
    private sealed class ForwardedTcpChannelImpl : ForwardedTcpChannel
    {
        public ForwardedTcpChannelImpl(
            ChannelManager manager,
            ISshTransport transport,
            uint localChannelId,
            uint initialWindowSize,
            uint maxPacketSize,
            string connectedAddress,
            int connectedPort,
            string originatorAddress,
            int originatorPort)
            : base(manager, transport, localChannelId, initialWindowSize, maxPacketSize, connectedAddress, connectedPort, originatorAddress, originatorPort)
        {
        }
    }

    /// <summary>
    /// Channel for any accepted peer open whose type is not forwarded-tcpip. It carries the
    /// peer-supplied type string as its channel type.
    /// </summary>
    private sealed class GenericChannelImpl : SshChannel
    {
        private readonly ISshTransport _transport;

        public GenericChannelImpl(
            ChannelManager manager,
            ISshTransport transport,
            uint localChannelId,
            string channelType,
            uint initialWindowSize,
            uint maxPacketSize)
            : base(manager, localChannelId, channelType, initialWindowSize, maxPacketSize)
        {
            _transport = transport;
        }

        protected override ValueTask SendToTransportAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
        {
            // Hands each payload straight to the shared transport together with the caller's
            // token.
            return _transport.SendPacketAsync(payload, ct);
        }
    }
}
