/*
 * Integration tests that carry data through the test server's port forwarding to a TCP echo server
 * run inside the test. Local and remote forwarders are tested with several connections at once,
 * including one transfer larger than a flow-control window, and then stopped. Direct-tcpip
 * channels are tested through ChannelStream, together with refusals that must leave the connection
 * working. RoundTripAsync half-closes after sending and reads to the end of the stream, so it
 * passes only if the half-close crosses the channel to the echo server and the echo server's close
 * comes back.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZaltaBex.Common;
using ZaltaBex.Connection;
using ZaltaBex.Core.Connection;

namespace ZaltaBex.Tests;

/// <summary>Jobs 7, 8 and 9: port forwarding and channel streams through the sshd to an echo server run here.</summary>
public class ForwardingTests
{
    /// <summary>
    /// 3 &lt;&lt; 20 is 3,145,728 bytes, so the transfer completes only if window adjustments keep
    /// flowing in both directions.
    /// </summary>
    private const int MoreThanAWindow = 3 << 20; // both sides offer 2 MB windows

    [Fact]
    public async Task LocalForwarderCarriesConcurrentConnectionsAndStops()
    {
        var ct = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
        await using var echo = new EchoServer();
        await using var connection = await TestServer.OpenAsync();
        // Local port 0 lets the operating system choose a port, which LocalPort reports after
        // StartAsync.
        await using var forwarder = new LocalPortForwarder(connection.Channels, "127.0.0.1", 0, "127.0.0.1", echo.Port);
        await forwarder.StartAsync(ct);
        var port = forwarder.LocalPort;
        Assert.NotEqual(0, port);

        // Several connections at once, each its own echo; the client's half-close reaches the echo server and its close comes back
        await Task.WhenAll(new[] { MoreThanAWindow, 70000, 1000, 1 }.Select(size => RoundTripAsync(port, size, ct)));

        // A client that closes its end closes the echo server's end
        var closed = echo.Closed;
        using (var client = await ConnectAsync(port, ct))
            await EchoAsync(client.GetStream(), "close me", ct);
        // The echo server counts closed connections on its own task, so the test polls instead of
        // asserting at once.
        await WaitUntilAsync(() => echo.Closed > closed, ct);

        // Stopping closes the forwarded connections and the listener
        using var held = await ConnectAsync(port, ct);
        await EchoAsync(held.GetStream(), "held", ct);
        await forwarder.DisposeAsync();
        // After disposal, a read must end with EOF, or with a reset, which ReadOrZeroAsync also
        // maps to 0.
        Assert.Equal(0, await ReadOrZeroAsync(held.GetStream(), ct));
        // The listener is closed too, so a new connect must be refused.
        await Assert.ThrowsAsync<SocketException>(() => ConnectAsync(port, ct));
    }

    [Fact]
    public async Task RemoteForwarderJoinsForwardedConnectionsAndCancels()
    {
        var ct = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
        await using var echo = new EchoServer();
        await using var connection = await TestServer.OpenAsync();
        var forwarders = new[]
        {
            new RemotePortForwarder(connection.Channels, "127.0.0.1", 0, "127.0.0.1", echo.Port),
            new RemotePortForwarder(connection.Channels, "127.0.0.1", 0, "127.0.0.1", echo.Port)
        };

        // Two forwardings requested at once: each tcpip-forward gets its own reply
        await Task.WhenAll(forwarders.Select(f => f.StartAsync(ct).AsTask()));
        // Port 0 was requested, so the server chooses each port, and BoundPort reports it.
        var ports = forwarders.Select(f => (int)f.BoundPort).ToArray();
        Assert.DoesNotContain(0, ports);
        // Distinct ports show that each concurrent tcpip-forward got its own reply, with the
        // replies not mixed up.
        Assert.NotEqual(ports[0], ports[1]);

        await Task.WhenAll(RoundTripAsync(ports[0], MoreThanAWindow, ct), RoundTripAsync(ports[0], 100, ct), RoundTripAsync(ports[1], 100, ct));

        foreach (var forwarder in forwarders)
            await forwarder.StopAsync(ct);
        foreach (var port in ports)
            await Assert.ThrowsAsync<SocketException>(() => ConnectAsync(port, ct));

        // A port the server cannot listen on (the echo server holds it) is refused
        var taken = new RemotePortForwarder(connection.Channels, "127.0.0.1", (uint)echo.Port, "127.0.0.1", echo.Port);
        await Assert.ThrowsAsync<SshException>(() => taken.StartAsync(ct).AsTask());
    }

    [Fact]
    public async Task DirectTcpChannelStreamAndGlobalRequests()
    {
        var ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;
        await using var echo = new EchoServer();
        await using var connection = await TestServer.OpenAsync();

        await using (var stream = new ChannelStream(await connection.Channels.OpenDirectTcpChannelAsync("127.0.0.1", echo.Port, ct: ct)))
        {
            await EchoAsync(stream, "through a channel stream", ct);
            await EchoAsync(stream, "and again", ct);

            // The stream claims timeouts: a read that nothing answers ends after ReadTimeout
            stream.ReadTimeout = 200;
            Assert.ThrowsAny<OperationCanceledException>(() => stream.Read(new byte[1], 0, 1));
        }

        // Takes a free loopback port and releases it at once, so nothing listens there and the
        // server's connect is expected to fail.
        var unused = new TcpListener(IPAddress.Loopback, 0);
        unused.Start();
        var deadPort = ((IPEndPoint)unused.LocalEndpoint).Port;
        unused.Stop();
        await Assert.ThrowsAsync<SshChannelException>(
            () => connection.Channels.OpenDirectTcpChannelAsync("127.0.0.1", deadPort, ct: ct).AsTask());

        // An unknown request sent with want-reply true must produce a false reply, not an
        // exception.
        Assert.False(await connection.Channels.SendGlobalRequestAsync("no-such-request@zaltabex.test", true, ct: ct));

        // The connection goes on working after both refusals
        await using var again = new ChannelStream(await connection.Channels.OpenDirectTcpChannelAsync("127.0.0.1", echo.Port, ct: ct));
        await EchoAsync(again, "still alive", ct);
    }

    private static async Task<TcpClient> ConnectAsync(int port, CancellationToken ct)
    {
        // The client is disposed if the connect fails, and otherwise ownership passes to the
        // caller.
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, ct);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static async Task EchoAsync(Stream stream, string text, CancellationToken ct)
    {
        var sent = Encoding.UTF8.GetBytes(text);
        await stream.WriteAsync(sent, ct);
        var received = new byte[sent.Length];
        // Reads until every sent byte has come back, since the echo may arrive in several pieces.
        await stream.ReadExactlyAsync(received, ct);
        Assert.Equal(text, Encoding.UTF8.GetString(received));
    }

    // Sends size random bytes, half-closes, and reads the echo up to the end of the stream.
    private static async Task RoundTripAsync(int port, int size, CancellationToken ct)
    {
        var data = new byte[size];
        Random.Shared.NextBytes(data);
        using var client = await ConnectAsync(port, ct);
        var stream = client.GetStream();
        // Sends on another task while this one reads, because with megabyte sizes the writer could
        // stall once the echo fills the socket buffers and nobody is reading.
        var send = Task.Run(async () =>
        {
            await stream.WriteAsync(data, ct);
            // Shutting down the send side sends a FIN, which ends the echo server's copy and makes
            // it close its end.
            client.Client.Shutdown(SocketShutdown.Send);
        }, ct);
        var received = new MemoryStream();
        // Reads until the echo server's close arrives as end of stream.
        await stream.CopyToAsync(received, ct);
        await send;
        Assert.Equal(size, received.Length);
        Assert.True(data.AsSpan().SequenceEqual(received.ToArray()));
    }

    private static async Task<int> ReadOrZeroAsync(Stream stream, CancellationToken ct)
    {
        try
        {
            return await stream.ReadAsync(new byte[16], ct);
        }
        catch (IOException)
        {
            return 0; // reset instead of FIN
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition, CancellationToken ct)
    {
        while (!condition())
            await Task.Delay(20, ct);
    }

    /// <summary>A TCP echo server on 127.0.0.1 that echoes each connection until its EOF, then closes it.</summary>
    private sealed class EchoServer : IAsyncDisposable
    {
        /// <summary>
        /// Binds port 0 on loopback, so each echo server gets its own free port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Keeps every accepted client, so that DisposeAsync can close any that are still open.
        /// </summary>
        private readonly ConcurrentBag<TcpClient> _clients = [];
        private readonly Task _acceptLoop;
        private int _closed;

        public EchoServer()
        {
            _listener.Start();
            _acceptLoop = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>The number of connections that have ended.</summary>
        public int Closed => Volatile.Read(ref _closed);

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _clients.Add(client);
                    // Each connection is echoed on its own task, so the accept loop goes straight
                    // back to accepting.
                    _ = EchoAsync(client);
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // Stopped
            }
        }

        private async Task EchoAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Copies the client's stream onto itself until EOF; the using block then
                    // closes the connection, and that close is what travels back through the
                    // forwarding.
                    await client.GetStream().CopyToAsync(client.GetStream());
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                {
                    // The peer reset the connection
                }
                // Connections that end in a reset are counted as well.
                Interlocked.Increment(ref _closed);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Stopping the listener makes the pending accept throw, which ends the accept loop
            // awaited on the next line.
            _listener.Stop();
            await _acceptLoop;
            foreach (var client in _clients)
                client.Dispose();
        }
    }
}
