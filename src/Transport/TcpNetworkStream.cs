/*
 * Serves the SSH transport a TcpClient's NetworkStream. Instances come only from ConnectAsync,
 * which turns off Nagle's algorithm so that small packets are sent without delay, and which
 * disposes the client if the connect fails or is cancelled. Reads, writes and flushes pass
 * straight through to the NetworkStream, and disposal closes the stream, then the client.
 */
using System.Net.Sockets;

namespace ZaltaBex.Transport;

/// <summary>
/// An <see cref="ISshNetworkStream"/> over a TCP connection.
/// </summary>
internal sealed class TcpNetworkStream : ISshNetworkStream
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;

    private TcpNetworkStream(TcpClient client)
    {
        _client = client;
        // GetStream requires a connected client, which is why the constructor is private and
        // reached only after a successful connect.
        _stream = client.GetStream();
    }

    /// <summary>Opens a TCP connection to <paramref name="host"/>:<paramref name="port"/>.</summary>
    public static async ValueTask<TcpNetworkStream> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
            return new TcpNetworkStream(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) => _stream.ReadAsync(buffer, ct);

    /// <inheritdoc />
    public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct) => _stream.WriteAsync(buffer, ct);

    /// <inheritdoc />
    public ValueTask FlushAsync(CancellationToken ct) => new(_stream.FlushAsync(ct));

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        _stream.Dispose();
        _client.Dispose();
        return default;
    }
}
