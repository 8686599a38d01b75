using System.Net;
using System.Net.Sockets;

namespace ZaltaBex.Connection;

/// <summary>
/// Local port forwarding: listens on a local TCP port and carries each accepted connection over its own
/// "direct-tcpip" channel to remoteHost:remotePort as seen from the server (RFC 4254 §7.2).
/// </summary>
public sealed class LocalPortForwarder : IAsyncDisposable
{
    private readonly IChannelManager _channelManager;
    private readonly string _localHost;
    private readonly string _remoteHost;
    private readonly int _remotePort;
    private readonly ChannelTcpBridge _bridge = new();
    private TcpListener? _listener;
    private Task? _acceptTask;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalPortForwarder"/> class.
    /// </summary>
    /// <param name="channelManager">The channel manager of an authenticated connection.</param>
    /// <param name="localHost">The local address to listen on.</param>
    /// <param name="localPort">The local port to listen on; 0 lets the system choose (see <see cref="LocalPort"/>).</param>
    /// <param name="remoteHost">The host the server connects to.</param>
    /// <param name="remotePort">The port the server connects to.</param>
    /// <exception cref="ArgumentNullException">Thrown when channelManager, localHost or remoteHost is null.</exception>
    public LocalPortForwarder(IChannelManager channelManager, string localHost, int localPort, string remoteHost, int remotePort)
    {
        _channelManager = channelManager ?? throw new ArgumentNullException(nameof(channelManager));
        _localHost = localHost ?? throw new ArgumentNullException(nameof(localHost));
        _remoteHost = remoteHost ?? throw new ArgumentNullException(nameof(remoteHost));
        LocalPort = localPort;
        _remotePort = remotePort;
    }

    /// <summary>
    /// Gets the local port; after <see cref="StartAsync"/> the port actually listened on.
    /// </summary>
    public int LocalPort { get; private set; }

    /// <summary>
    /// Starts listening and forwarding accepted connections.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public async ValueTask StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        var address = IPAddress.TryParse(_localHost, out var parsed)
            ? parsed
            : (await Dns.GetHostAddressesAsync(_localHost, ct).ConfigureAwait(false))[0];

        var listener = new TcpListener(address, LocalPort);
        listener.Start();
        LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _listener = listener;
        _acceptTask = AcceptLoopAsync(listener);
    }

    /// <summary>
    /// Stops listening and closes all forwarded connections.
    /// </summary>
    public async ValueTask StopAsync()
    {
        if (_disposed)
            return;
        _disposed = true;

        _listener?.Stop();
        if (_acceptTask != null)
            await _acceptTask.ConfigureAwait(false);
        await _bridge.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the forwarder (see <see cref="StopAsync"/>).
    /// </summary>
    public ValueTask DisposeAsync() => StopAsync();

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(_bridge.Token).ConfigureAwait(false);
                _bridge.Run(ct => ForwardAsync(client, ct));
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // The listener was stopped.
        }
    }

    private async Task ForwardAsync(TcpClient client, CancellationToken ct)
    {
        ISshChannel channel;
        try
        {
            var origin = (IPEndPoint)client.Client.RemoteEndPoint!;
            channel = await _channelManager.OpenDirectTcpChannelAsync(
                _remoteHost, _remotePort, origin.Address.ToString(), origin.Port, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The server could not reach the target (or the forwarder stopped): drop the local connection.
            client.Dispose();
            return;
        }

        await ChannelTcpBridge.JoinAsync(channel, client, ct).ConfigureAwait(false);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(LocalPortForwarder));
    }
}
