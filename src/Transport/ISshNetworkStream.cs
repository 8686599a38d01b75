namespace ZaltaBex.Transport;

/// <summary>
/// The byte stream the SSH transport runs over; disposing it closes the connection.
/// </summary>
public interface ISshNetworkStream : IAsyncDisposable
{
    /// <summary>Reads up to <paramref name="buffer"/>.Length bytes; returns 0 when the peer has closed the stream.</summary>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct);

    /// <summary>Writes all of <paramref name="buffer"/>.</summary>
    ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct);

    /// <summary>Flushes written data to the network.</summary>
    ValueTask FlushAsync(CancellationToken ct);
}
