namespace ZaltaBex.Connection;

/// <summary>
/// Data received on a channel.
/// </summary>
public sealed class ChannelDataEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelDataEventArgs"/> class.
    /// </summary>
    /// <param name="data">The received data.</param>
    public ChannelDataEventArgs(ReadOnlyMemory<byte> data)
    {
        Data = data;
    }

    /// <summary>
    /// Gets the received data.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }
}
