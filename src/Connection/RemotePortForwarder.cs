using System.Net.Sockets;
using ZaltaBex.Common;
using ZaltaBex.Primitives;

namespace ZaltaBex.Connection;

/// <summary>
/// Remote port forwarding: asks the server to listen on remoteHost:remotePort ("tcpip-forward") and joins
/// each "forwarded-tcpip" channel the server opens for it to a new TCP connection to localHost:localPort
/// (RFC 4254 §7.1, §7.2).
/// </summary>
public sealed class RemotePortForwarder : IAsyncDisposable
{
    private readonly IChannelManager _channelManager;
    private readonly string _remoteHost;
    private readonly uint _remotePort;
    private readonly string _localHost;
    private readonly int _localPort;
    private readonly ChannelTcpBridge _bridge = new();
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemotePortForwarder"/> class.
    /// </summary>
    /// <param name="channelManager">The channel manager of an authenticated connection.</param>
    /// <param name="remoteHost">The address the server listens on.</param>
    /// <param name="remotePort">The port the server listens on; 0 lets the server choose (see <see cref="BoundPort"/>).</param>
    /// <param name="localHost">The host each forwarded connection is joined to.</param>
    /// <param name="localPort">The port each forwarded connection is joined to.</param>
    /// <exception cref="ArgumentNullException">Thrown when channelManager, remoteHost or localHost is null.</exception>
    public RemotePortForwarder(IChannelManager channelManager, string remoteHost, uint remotePort, string localHost, int localPort)
    {
        _channelManager = channelManager ?? throw new ArgumentNullException(nameof(channelManager));
        _remoteHost = remoteHost ?? throw new ArgumentNullException(nameof(remoteHost));
        _remotePort = remotePort;
        _localHost = localHost ?? throw new ArgumentNullException(nameof(localHost));
        _localPort = localPort;
    }

    /// <summary>
    /// Gets the port the server listens on (the one it chose when 0 was requested); 0 before <see cref="StartAsync"/>.
    /// </summary>
    public uint BoundPort { get; private set; }

    /// <summary>
    /// Sends the "tcpip-forward" request and starts accepting the server's forwarded connections.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="SshException">Thrown when the server refuses the forwarding.</exception>
    public async ValueTask StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        _started = true;

        // Subscribe first so that a connection arriving right after the reply is not missed
        BoundPort = _remotePort;
        _channelManager.ChannelOpenRequested += OnChannelOpenRequested;
        var boundPort = await _channelManager.RequestRemoteForwardingAsync(_remoteHost, _remotePort, ct).ConfigureAwait(false);
        if (boundPort == 0)
        {
            _channelManager.ChannelOpenRequested -= OnChannelOpenRequested;
            _started = false;
            throw new SshException($"The server refused to forward {_remoteHost}:{_remotePort}");
        }

        BoundPort = boundPort;
    }

    /// <summary>
    /// Cancels the forwarding on the server ("cancel-tcpip-forward") and closes all forwarded connections.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public async ValueTask StopAsync(CancellationToken ct = default)
    {
        if (_disposed)
            return;
        _disposed = true;

        _channelManager.ChannelOpenRequested -= OnChannelOpenRequested;
        try
        {
            if (_started)
                await _channelManager.CancelRemoteForwardingAsync(_remoteHost, BoundPort, ct).ConfigureAwait(false);
        }
        finally
        {
            await _bridge.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stops the forwarder (see <see cref="StopAsync"/>).
    /// </summary>
    public ValueTask DisposeAsync() => StopAsync();

    private void OnChannelOpenRequested(object? sender, ChannelOpenRequestEventArgs e)
    {
        if (e.Accept || e.ChannelType != "forwarded-tcpip")
            return;

        // Extra data: address that was connected, port that was connected, originator address, originator port
        var reader = new SshDataReader(e.ExtraData.Span);
        var connectedAddress = reader.ReadString();
        var connectedPort = reader.ReadUInt32();
        if (connectedPort != BoundPort || !string.Equals(connectedAddress, _remoteHost, StringComparison.OrdinalIgnoreCase))
            return;

        e.Accept = true;
        var acceptedChannel = e.AcceptedChannel;
        _bridge.Run(ct => ForwardAsync(acceptedChannel, ct));
    }

    private async Task ForwardAsync(Task<ISshChannel> acceptedChannel, CancellationToken ct)
    {
        ISshChannel channel;
        try
        {
            channel = await acceptedChannel.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(_localHost, _localPort, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The local target is unreachable (or the forwarder stopped): close the channel.
            client.Dispose();
            await channel.DisposeAsync().ConfigureAwait(false);
            return;
        }

        await ChannelTcpBridge.JoinAsync(channel, client, ct).ConfigureAwait(false);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(RemotePortForwarder));
    }
}
