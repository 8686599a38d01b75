/*
 * Runs the client side of an SSH connection over a stream it owns. ConnectAsync sends the client
 * identification, reads the server's, and runs a key exchange that installs ciphers and MACs (or
 * AEAD IVs) into the shared encoder and decoder. Only after that does the state become Connected,
 * which SendPacketAsync and ReceivePacketAsync require. Sends are serialized by a one-slot
 * semaphore, and ReceivePacketAsync takes that same semaphore while it answers a server re-key, so
 * no send runs during the key change. Failure paths lead to CloseAsync, which closes the stream at
 * most once and raises Disconnected, preferring the reason given to DisconnectAsync.
 */
using System.Text;
using ZaltaBex.Common;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.Transport;

/// <summary>
/// SSH transport (RFC 4253) over an <see cref="ISshNetworkStream"/>: identification exchange, key exchange through
/// <see cref="KeyExchangeHandler"/>, then packets through <see cref="SshPacketEncoder"/> / <see cref="SshPacketDecoder"/>.
/// </summary>
internal sealed class SshTransport : ISshTransport
{
    /// <summary>
    /// Owned by the transport and disposed only through CloseAsync.
    /// </summary>
    private readonly ISshNetworkStream _stream;
    private readonly ISshAlgorithmRegistry _registry;
    private readonly SshTransportSettings _settings;
    /// <summary>
    /// The encoder and decoder are handed to KeyExchangeHandler during each exchange, then receive
    /// the new cipher and MAC in ExchangeKeysAsync; both are disposed in DisposeAsync.
    /// </summary>
    private readonly SshPacketEncoder _encoder = new();
    private readonly SshPacketDecoder _decoder = new();
    /// <summary>
    /// Guards encoding and writing, so that packets from concurrent senders cannot interleave on
    /// the stream; ReceivePacketAsync also holds it across a server-started re-key.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private SshTransportState _state;
    /// <summary>
    /// 0 while open and 1 once closed; it is an int so that CloseAsync can test and set it with
    /// Interlocked.Exchange.
    /// </summary>
    private int _closed;
    private bool _disposed;
    /// <summary>
    /// Set by DisconnectAsync before it sends, so that CloseAsync reports the caller's reason even
    /// if the receive path closes first.
    /// </summary>
    private SshDisconnectEventArgs? _disconnecting;

    /// <summary>Creates a transport over a connected stream; the transport owns the stream.</summary>
    public SshTransport(ISshNetworkStream stream, ISshAlgorithmRegistry registry, SshTransportSettings settings)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // With the default settings value "ZaltaBex_1.0", this gives "SSH-2.0-ZaltaBex_1.0"; CR LF
        // is added only when the line is sent.
        ClientVersion = "SSH-2.0-" + settings.ClientVersion;
    }

    /// <inheritdoc />
    public SshTransportState State => _state;

    /// <inheritdoc />
    public string? ServerVersion { get; private set; }

    /// <inheritdoc />
    public string ClientVersion { get; }

    /// <inheritdoc />
    public byte[]? SessionId { get; private set; }

    /// <inheritdoc />
    public SshAlgorithmSet? ActiveAlgorithms { get; private set; }

    /// <inheritdoc />
    public event EventHandler<SshDisconnectEventArgs>? Disconnected;

    /// <inheritdoc />
    public event EventHandler<HostKeyEventArgs>? HostKeyReceived;

    /// <inheritdoc />
    public async ValueTask ConnectAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // While Connecting, SendPacketAsync and ReceivePacketAsync throw, because their check
        // requires Connected.
        _state = SshTransportState.Connecting;
        try
        {
            // The client identification goes out and is flushed before the server's line is read.
            await _stream.WriteAsync(Encoding.ASCII.GetBytes(ClientVersion + "\r\n"), ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
            ServerVersion = await ReadServerIdentificationAsync(ct).ConfigureAwait(false);

            // Passing null makes the client start the exchange instead of answering a server
            // KEXINIT; ServerVersion must already be set, because it is handed to the handler.
            await ExchangeKeysAsync(null, ct).ConfigureAwait(false);
            _state = SshTransportState.Connected;
        }
        catch
        {
            // Any failure, cancellation included, closes the stream and leaves State Disconnected;
            // the args are null, so Disconnected is not raised, and the original exception
            // propagates.
            await CloseAsync(null).ConfigureAwait(false);
            throw;
        }
    }

    /// <inheritdoc />
    public async ValueTask RequestServiceAsync(string serviceName, CancellationToken ct = default)
    {
        // The size is 1 message byte plus a 4-byte length plus the UTF-8 bytes; for "ssh-userauth"
        // that is 1 + 4 + 12 = 17.
        byte[] request = new byte[5 + Encoding.UTF8.GetByteCount(serviceName)];
        SshDataWriter writer = new(request);
        writer.WriteByte((byte)SshMessageType.ServiceRequest);
        writer.WriteString(serviceName);
        await SendPacketAsync(request, ct).ConfigureAwait(false);

        // ReceivePacketAsync has already skipped IGNORE, DEBUG and UNIMPLEMENTED, handled re-keys
        // and turned DISCONNECT into an exception, so whatever it returns here must be the accept.
        // Any other message throws without closing the transport.
        SshPacket reply = await ReceivePacketAsync(ct).ConfigureAwait(false);
        if (reply.MessageType != (byte)SshMessageType.ServiceAccept)
        {
            throw new SshConnectionException(
                $"Service '{serviceName}' not accepted: got message type {reply.MessageType}",
                SshDisconnectReason.ServiceNotAvailable);
        }
    }

    /// <inheritdoc />
    public async ValueTask SendPacketAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        // State is checked before waiting on the lock, so a closed transport fails at once instead
        // of queueing.
        ThrowIfNotConnected();
        // Held for the encode and the write together, so that the order of packets on the stream
        // matches the order in which they were encoded.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] packet = _encoder.EncodePacket(payload.Span);
            await _stream.WriteAsync(packet, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask<SshPacket> ReceivePacketAsync(CancellationToken ct = default)
    {
        ThrowIfNotConnected();
        while (true)
        {
            SshPacket packet;
            try
            {
                packet = await _decoder.DecodePacketAsync(_stream, ct).ConfigureAwait(false);
                // A KEXINIT here means the server has started a re-key.
                if (packet.MessageType == (byte)SshMessageType.KexInit)
                {
                    // The server re-keys (RFC 4253 §9): other senders wait on the send lock until the new keys are in use
                    await _sendLock.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // The server's KEXINIT is passed in, so the handler answers it instead of
                        // sending a KEXINIT of its own first.
                        await ExchangeKeysAsync(packet, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        _sendLock.Release();
                    }

                    // The whole re-key is absorbed here and never returned to the caller.
                    continue;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An SshConnectionException keeps its own reason; any other error is reported as
                // ConnectionLost.
                SshDisconnectReason reason = (ex as SshConnectionException)?.Reason ?? SshDisconnectReason.ConnectionLost;
                // Cancellation is excluded by the catch filter, so a cancelled receive leaves the
                // connection open, while every other error closes it and raises Disconnected.
                await CloseAsync(new SshDisconnectEventArgs(reason, ex.Message)).ConfigureAwait(false);
                // SshException instances are rethrown unchanged; other exceptions, such as I/O
                // errors, are wrapped with the ConnectionLost reason.
                if (ex is SshException)
                {
                    throw;
                }

                throw new SshConnectionException($"Connection lost: {ex.Message}", SshDisconnectReason.ConnectionLost);
            }

            // Message numbers outside the enum fall to the default branch and are returned to the
            // caller.
            switch ((SshMessageType)packet.MessageType)
            {
                case SshMessageType.Ignore:
                case SshMessageType.Debug:
                case SshMessageType.Unimplemented:
                    continue;
                case SshMessageType.Disconnect:
                    // The server's reason and description are raised through Disconnected before
                    // the exception is thrown.
                    SshDisconnectEventArgs args = ParseDisconnect(packet);
                    await CloseAsync(args).ConfigureAwait(false);
                    throw new SshConnectionException($"Server disconnected: {args.Description}", args.Reason);
                default:
                    return packet;
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisconnectAsync(SshDisconnectReason reason, string description, CancellationToken ct = default)
    {
        // This is a no-op when the transport is disposed or not connected; a second call returns
        // here, because CloseAsync sets the state to Disconnected.
        if (_disposed || _state != SshTransportState.Connected)
        {
            return;
        }

        // The size is 1 message byte + 4 reason bytes + 4 + n description bytes + 4 for the empty
        // language tag = 13 + n; for "bye" that gives 16.
        byte[] message = new byte[13 + Encoding.UTF8.GetByteCount(description)];
        SshDataWriter writer = new(message);
        writer.WriteByte((byte)SshMessageType.Disconnect);
        writer.WriteUInt32((uint)reason);
        writer.WriteString(description);
        writer.WriteString(""); // language tag
        // This is recorded before sending, because the peer may close the stream first, and
        // CloseAsync must still report this reason.
        _disconnecting = new SshDisconnectEventArgs(reason, description);
        try
        {
            await SendPacketAsync(message, ct).ConfigureAwait(false);
        }
        finally
        {
            // The stream is closed even when the send fails or is cancelled.
            await CloseAsync(_disconnecting).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The args are null, so disposing closes the stream without raising Disconnected.
        await CloseAsync(null).ConfigureAwait(false);
        _encoder.Dispose();
        _decoder.Dispose();
    }

    /// <summary>
    /// Runs a key exchange through <see cref="KeyExchangeHandler"/> (answering <paramref name="serverKexInit"/> when the server
    /// re-keys) and installs the new ciphers and MACs; <see cref="SessionId"/> stays the first exchange's hash.
    /// </summary>
    private async ValueTask ExchangeKeysAsync(SshPacket? serverKexInit, CancellationToken ct)
    {
        // This wraps the event so that handlers see this transport as the sender; it is null when
        // nobody had subscribed at this point.
        EventHandler<HostKeyEventArgs>? hostKeyHandler = HostKeyReceived is null ? null : (_, e) => HostKeyReceived?.Invoke(this, e);
        // A fresh handler runs each exchange; the current SessionId is passed in, and it is null
        // only on the first exchange.
        KeyExchangeResult result = await new KeyExchangeHandler(_registry, _settings).PerformKeyExchangeAsync(
            _stream, _encoder, _decoder, ClientVersion, ServerVersion!, SessionId, hostKeyHandler, serverKexInit, ct).ConfigureAwait(false);

        SshAlgorithmSet algorithms = result.Algorithms;
        DerivedKeys keys = result.DerivedKeys;
        // Outgoing keys go to the encoder and incoming keys go to the decoder.
        _encoder.SetCipher(_registry.CreateCipher(algorithms.EncryptionClientToServer, keys.EncryptionKeyClientToServer, keys.InitialIvClientToServer));
        // An empty MAC name marks an AEAD cipher, which takes the IV as a nonce base in place of a
        // MAC key.
        if (algorithms.MacClientToServer.Length == 0)
        {
            _encoder.SetAeadIv(keys.InitialIvClientToServer); // AEAD: the IV is the nonce base
        }
        else
        {
            _encoder.SetMac(_registry.CreateMac(algorithms.MacClientToServer, keys.IntegrityKeyClientToServer));
        }

        _decoder.SetCipher(_registry.CreateCipher(algorithms.EncryptionServerToClient, keys.EncryptionKeyServerToClient, keys.InitialIvServerToClient));
        if (algorithms.MacServerToClient.Length == 0)
        {
            _decoder.SetAeadIv(keys.InitialIvServerToClient);
        }
        else
        {
            _decoder.SetMac(_registry.CreateMac(algorithms.MacServerToClient, keys.IntegrityKeyServerToClient));
        }

        // SessionId and ActiveAlgorithms are published only after both directions have been set
        // up.
        SessionId = result.SessionId;
        ActiveAlgorithms = algorithms;
    }

    /// <summary>
    /// Reads lines until the one starting with "SSH-" (RFC 4253 §4.2: other lines may precede it) and returns it without CR LF.
    /// </summary>
    private async ValueTask<string> ReadServerIdentificationAsync(CancellationToken ct)
    {
        // Bytes are read one at a time, so the stream is not read past the identification line and
        // the following bytes remain for the packet decoder.
        byte[] one = new byte[1];
        var line = new List<byte>(64);
        while (true)
        {
            if (await _stream.ReadAsync(one, ct).ConfigureAwait(false) == 0)
            {
                throw new SshConnectionException("Connection closed during version exchange", SshDisconnectReason.ConnectionLost);
            }

            if (one[0] != (byte)'\n')
            {
                line.Add(one[0]);
                continue;
            }

            // The line is decoded as ASCII and its trailing CR is trimmed, so lines that end in a
            // bare LF are accepted as well.
            string text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            line.Clear();
            // "SSH-1.99-" is accepted alongside "SSH-2.0-", because RFC 4253 §5.1 uses it for
            // servers that also speak version 2.0.
            if (text.StartsWith("SSH-2.0-", StringComparison.Ordinal) || text.StartsWith("SSH-1.99-", StringComparison.Ordinal))
            {
                return text;
            }

            // Any other "SSH-" version is rejected, while lines without that prefix are skipped.
            if (text.StartsWith("SSH-", StringComparison.Ordinal))
            {
                throw new SshConnectionException($"Unsupported protocol version: {text}", SshDisconnectReason.ProtocolVersionNotSupported);
            }
        }
    }

    /// <summary>
    /// Reads the reason code and the description that follow the message byte; the language tag is
    /// not read.
    /// </summary>
    private static SshDisconnectEventArgs ParseDisconnect(SshPacket packet)
    {
        SshDataReader reader = new(packet.PayloadWithoutType.Span);
        var reason = (SshDisconnectReason)reader.ReadUInt32();
        return new SshDisconnectEventArgs(reason, reader.ReadString());
    }

    /// <summary>
    /// Closes the stream once; raises <see cref="Disconnected"/> when <paramref name="args"/> is given, with the
    /// caller's reason once <see cref="DisconnectAsync"/> has begun (the server may drop the connection before it ends).
    /// </summary>
    private async ValueTask CloseAsync(SshDisconnectEventArgs? args)
    {
        // Only the first caller gets past this point, even when the receive path and
        // DisconnectAsync close at the same time, so only that caller's args can raise the event.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        // State is set before disposal, so new sends and receives fail their connected check.
        _state = SshTransportState.Disconnected;
        await _stream.DisposeAsync().ConfigureAwait(false);
        if (args is not null)
        {
            // The reason from DisconnectAsync, when one exists, replaces the reason found on the
            // receive path.
            Disconnected?.Invoke(this, _disconnecting ?? args);
        }
    }

    private void ThrowIfNotConnected()
    {
        // The disposed check comes first, so a disposed transport throws ObjectDisposedException
        // rather than InvalidOperationException.
        ThrowIfDisposed();
        if (_state != SshTransportState.Connected)
        {
            throw new InvalidOperationException($"Transport is not connected (state: {_state})");
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SshTransport));
        }
    }
}
