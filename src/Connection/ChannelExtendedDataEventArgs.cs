namespace ZaltaBex.Connection;

/// <summary>
/// Extended data (such as stderr) received on a channel.
/// </summary>
public sealed class ChannelExtendedDataEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelExtendedDataEventArgs"/> class.
    /// </summary>
    /// <param name="dataType">The data type code (1 = SSH_EXTENDED_DATA_STDERR).</param>
    /// <param name="data">The received data.</param>
    public ChannelExtendedDataEventArgs(uint dataType, ReadOnlyMemory<byte> data)
    {
        DataType = dataType;
        Data = data;
    }

    /// <summary>
    /// Gets the data type code (1 = SSH_EXTENDED_DATA_STDERR).
    /// </summary>
    public uint DataType { get; }

    /// <summary>
    /// Gets the received data.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }
}
