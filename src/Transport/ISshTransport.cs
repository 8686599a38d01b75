using ZaltaBex.Common;

namespace ZaltaBex.Transport;

/// <summary>
/// The SSH transport layer (RFC 4253): identification, key exchange and encrypted packets.
/// </summary>
public interface ISshTransport : IAsyncDisposable
{
    /// <summary>Current state.</summary>
    SshTransportState State { get; }

    /// <summary>The server's identification string (without CR LF), once connected.</summary>
    string? ServerVersion { get; }

    /// <summary>The client's identification string (without CR LF).</summary>
    string ClientVersion { get; }

    /// <summary>The session identifier (exchange hash of the first key exchange), once connected.</summary>
    byte[]? SessionId { get; }

    /// <summary>The negotiated algorithms, once connected.</summary>
    SshAlgorithmSet? ActiveAlgorithms { get; }

    /// <summary>Raised when the connection ends (server DISCONNECT, closed stream, or <see cref="DisconnectAsync"/>).</summary>
    event EventHandler<SshDisconnectEventArgs>? Disconnected;

    /// <summary>Raised during key exchange with the server host key; a handler must set Accept to continue.</summary>
    event EventHandler<HostKeyEventArgs>? HostKeyReceived;

    /// <summary>Exchanges identification strings and performs the key exchange.</summary>
    ValueTask ConnectAsync(CancellationToken ct = default);

    /// <summary>Requests a service (SERVICE_REQUEST) and waits for SERVICE_ACCEPT.</summary>
    ValueTask RequestServiceAsync(string serviceName, CancellationToken ct = default);

    /// <summary>Sends one packet; <paramref name="payload"/> starts with the message number.</summary>
    ValueTask SendPacketAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default);

    /// <summary>Receives the next packet, skipping IGNORE, DEBUG and UNIMPLEMENTED.</summary>
    ValueTask<SshPacket> ReceivePacketAsync(CancellationToken ct = default);

    /// <summary>Sends SSH_MSG_DISCONNECT and closes the connection.</summary>
    ValueTask DisconnectAsync(SshDisconnectReason reason, string description, CancellationToken ct = default);
}
