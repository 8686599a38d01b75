/*
 * Client-opened channel of type direct-tcpip. It records the target host and port and the
 * originator address and port, and sends its packets directly on the transport passed in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaltaBex.Connection;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Connection;

/// <summary>
/// Direct TCP/IP channel (RFC 4254).
/// </summary>
internal abstract class DirectTcpChannel : SshChannel
{
    public string TargetHost { get; }
    public int TargetPort { get; }
    public string OriginatorIp { get; }
    public int OriginatorPort { get; }

    private readonly ISshTransport _transport;

    protected DirectTcpChannel(
        IChannelManager manager,
        ISshTransport transport,
        uint localChannelId,
        uint initialWindowSize,
        uint maxPacketSize,
        string host,
        int port,
        string originatorIp,
        int originatorPort)
        : base(manager, localChannelId, "direct-tcpip", initialWindowSize, maxPacketSize)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        TargetHost = host ?? throw new ArgumentNullException(nameof(host));
        TargetPort = port;
        // A null originator falls back to the loopback address, while a null host throws.
        OriginatorIp = originatorIp ?? "127.0.0.1";
        OriginatorPort = originatorPort;
    }

    protected override ValueTask SendToTransportAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        // Passes each payload straight to the transport with the caller's token.
        return _transport.SendPacketAsync(payload, ct);
    }
}
