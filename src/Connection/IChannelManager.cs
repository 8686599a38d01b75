namespace ZaltaBex.Connection;

/// <summary>
/// Opens and dispatches the channels of an authenticated connection (RFC 4254).
/// </summary>
public interface IChannelManager : IAsyncDisposable
{
    /// <summary>
    /// Raised when the server opens a channel; a handler sets <see cref="ChannelOpenRequestEventArgs.Accept"/> to take it.
    /// </summary>
    event EventHandler<ChannelOpenRequestEventArgs>? ChannelOpenRequested;

    /// <summary>
    /// Starts reading connection-layer messages (call once, after authentication).
    /// </summary>
    void Start();

    /// <summary>
    /// Opens a "session" channel.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The open session channel.</returns>
    ValueTask<ISessionChannel> OpenSessionChannelAsync(CancellationToken ct = default);

    /// <summary>
    /// Opens a "direct-tcpip" channel: the server connects to host:port (RFC 4254 §7.2).
    /// </summary>
    /// <param name="host">The host the server connects to.</param>
    /// <param name="port">The port the server connects to.</param>
    /// <param name="originatorIp">The address the connection originates from.</param>
    /// <param name="originatorPort">The port the connection originates from.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The open channel.</returns>
    ValueTask<ISshChannel> OpenDirectTcpChannelAsync(string host, int port, string originatorIp = "127.0.0.1", int originatorPort = 0, CancellationToken ct = default);

    /// <summary>
    /// Asks the server to listen on bindAddress:bindPort ("tcpip-forward", RFC 4254 §7.1).
    /// </summary>
    /// <param name="bindAddress">The address the server listens on.</param>
    /// <param name="bindPort">The port the server listens on; 0 lets the server choose.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The port the server listens on, or 0 if it refused.</returns>
    ValueTask<uint> RequestRemoteForwardingAsync(string bindAddress, uint bindPort, CancellationToken ct = default);

    /// <summary>
    /// Stops a forwarding started by <see cref="RequestRemoteForwardingAsync"/> ("cancel-tcpip-forward").
    /// </summary>
    /// <param name="bindAddress">The address the server listens on.</param>
    /// <param name="bindPort">The port the server listens on.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the server cancelled it.</returns>
    ValueTask<bool> CancelRemoteForwardingAsync(string bindAddress, uint bindPort, CancellationToken ct = default);
}
