/*
 * Peer-opened channel of type forwarded-tcpip. It keeps the address and port that accepted the
 * connection and the address and port it came from, and sends its packets directly on the shared
 * transport.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaltaBex.Connection;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Connection;

/// <summary>
/// Forwarded TCP/IP channel (RFC 4254).
/// </summary>
internal abstract class ForwardedTcpChannel : SshChannel
{
    public string ConnectedAddress { get; }
    public int ConnectedPort { get; }
    public string OriginatorAddress { get; }
    public int OriginatorPort { get; }

    private readonly ISshTransport _transport;

    protected ForwardedTcpChannel(
        IChannelManager manager,
        ISshTransport transport,
        uint localChannelId,
        uint initialWindowSize,
        uint maxPacketSize,
        string connectedAddress,
        int connectedPort,
        string originatorAddress,
        int originatorPort)
        : base(manager, localChannelId, "forwarded-tcpip", initialWindowSize, maxPacketSize)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        ConnectedAddress = connectedAddress ?? throw new ArgumentNullException(nameof(connectedAddress));
        ConnectedPort = connectedPort;
        // Unlike DirectTcpChannel, both addresses are required here, so a null originator throws
        // instead of falling back to a default.
        OriginatorAddress = originatorAddress ?? throw new ArgumentNullException(nameof(originatorAddress));
        OriginatorPort = originatorPort;
    }

    protected override ValueTask SendToTransportAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        // Passes each payload straight to the transport with the caller's token.
        return _transport.SendPacketAsync(payload, ct);
    }
}
