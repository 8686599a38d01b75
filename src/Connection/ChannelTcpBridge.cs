using System.Collections.Concurrent;
using System.Net.Sockets;

namespace ZaltaBex.Connection;

/// <summary>
/// Joins SSH channels to TCP connections for the port forwarders and keeps track of the running joins.
/// </summary>
internal sealed class ChannelTcpBridge : IAsyncDisposable
{
    private const int BufferSize = 32768;

    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<Task, bool> _running = new();

    /// <summary>
    /// Gets the token that is cancelled when the bridge is disposed.
    /// </summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// Runs one forwarded connection in the background until it ends or the bridge is disposed.
    /// </summary>
    /// <param name="work">The connection's work; it must not throw.</param>
    public void Run(Func<CancellationToken, Task> work)
    {
        var task = Task.Run(() => work(_cts.Token));
        _running.TryAdd(task, true);
        task.ContinueWith(t => _running.TryRemove(t, out _), TaskScheduler.Default);
    }

    /// <summary>
    /// Copies data both ways between a channel and a TCP connection. EOF on one side is passed on as EOF
    /// (CHANNEL_EOF or a socket send shutdown); when the channel is closed, the socket fails or the token
    /// is cancelled, both are closed.
    /// </summary>
    /// <param name="channel">The open channel.</param>
    /// <param name="client">The connected TCP client.</param>
    /// <param name="ct">Cancellation token that ends the join.</param>
    public static async Task JoinAsync(ISshChannel channel, TcpClient client, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var stream = client.GetStream();
        try
        {
            await Task.WhenAll(
                CopyChannelToSocketAsync(channel, client.Client, stream, cts),
                CopySocketToChannelAsync(channel, stream, cts)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // One direction failed or the join was stopped: both sides are closed below.
        }
        finally
        {
            client.Dispose();
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task CopyChannelToSocketAsync(ISshChannel channel, Socket socket, NetworkStream stream, CancellationTokenSource cts)
    {
        try
        {
            var buffer = new byte[BufferSize];
            int read;
            while ((read = await channel.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
                await stream.WriteAsync(buffer.AsMemory(0, read), cts.Token).ConfigureAwait(false);

            if (channel.State == SshChannelState.Closed)
                cts.Cancel();
            else
                socket.Shutdown(SocketShutdown.Send);
        }
        catch
        {
            cts.Cancel();
            throw;
        }
    }

    private static async Task CopySocketToChannelAsync(ISshChannel channel, NetworkStream stream, CancellationTokenSource cts)
    {
        try
        {
            var buffer = new byte[BufferSize];
            int read;
            while ((read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
                await channel.WriteAsync(buffer.AsMemory(0, read), cts.Token).ConfigureAwait(false);

            await channel.SendEofAsync(cts.Token).ConfigureAwait(false);
        }
        catch
        {
            cts.Cancel();
            throw;
        }
    }

    /// <summary>
    /// Stops all running connections and waits for them to end.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The source is kept undisposed: a connection that arrives during shutdown still reads Token.
        _cts.Cancel();
        await Task.WhenAll(_running.Keys).ConfigureAwait(false);
    }
}
