namespace ZaltaBex.Connection;

/// <summary>
/// An open SSH channel (RFC 4254 §5).
/// </summary>
public interface ISshChannel : IAsyncDisposable
{
    /// <summary>
    /// Gets the channel state.
    /// </summary>
    SshChannelState State { get; }

    /// <summary>
    /// Raised for each SSH_MSG_CHANNEL_DATA the peer sends.
    /// </summary>
    event EventHandler<ChannelDataEventArgs>? DataReceived;

    /// <summary>
    /// Raised for each SSH_MSG_CHANNEL_EXTENDED_DATA the peer sends (type 1 = stderr).
    /// </summary>
    event EventHandler<ChannelExtendedDataEventArgs>? ExtendedDataReceived;

    /// <summary>
    /// Reads received data.
    /// </summary>
    /// <param name="buffer">The buffer to fill.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The number of bytes read; 0 once the peer sent EOF or closed the channel and all data is read.</returns>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default);

    /// <summary>
    /// Sends data, split to the peer's window and maximum packet size.
    /// </summary>
    /// <param name="data">The data to send.</param>
    /// <param name="ct">Cancellation token.</param>
    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);

    /// <summary>
    /// Sends SSH_MSG_CHANNEL_EOF: no more data will be sent on this channel.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    ValueTask SendEofAsync(CancellationToken ct = default);

    /// <summary>
    /// Sends SSH_MSG_CHANNEL_CLOSE.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    ValueTask CloseAsync(CancellationToken ct = default);
}
