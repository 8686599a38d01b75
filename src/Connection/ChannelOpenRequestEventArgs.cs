namespace ZaltaBex.Connection;

/// <summary>
/// A channel the server asks to open (SSH_MSG_CHANNEL_OPEN, RFC 4254 §5.1).
/// </summary>
public sealed class ChannelOpenRequestEventArgs : EventArgs
{
    private readonly TaskCompletionSource<ISshChannel> _acceptedChannel = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelOpenRequestEventArgs"/> class.
    /// </summary>
    /// <param name="channelType">The channel type (e.g. "forwarded-tcpip").</param>
    /// <param name="senderChannel">The server's channel number.</param>
    /// <param name="initialWindowSize">The server's initial window size.</param>
    /// <param name="maxPacketSize">The server's maximum packet size.</param>
    /// <param name="extraData">The channel-type specific data following the common fields.</param>
    public ChannelOpenRequestEventArgs(string channelType, uint senderChannel, uint initialWindowSize, uint maxPacketSize, ReadOnlyMemory<byte> extraData)
    {
        ChannelType = channelType;
        SenderChannel = senderChannel;
        InitialWindowSize = initialWindowSize;
        MaxPacketSize = maxPacketSize;
        ExtraData = extraData;
    }

    /// <summary>
    /// Gets the channel type.
    /// </summary>
    public string ChannelType { get; }

    /// <summary>
    /// Gets the server's channel number.
    /// </summary>
    public uint SenderChannel { get; }

    /// <summary>
    /// Gets the server's initial window size.
    /// </summary>
    public uint InitialWindowSize { get; }

    /// <summary>
    /// Gets the server's maximum packet size.
    /// </summary>
    public uint MaxPacketSize { get; }

    /// <summary>
    /// Gets the channel-type specific data (for "forwarded-tcpip": connected address and port, originator address and port).
    /// </summary>
    public ReadOnlyMemory<byte> ExtraData { get; }

    /// <summary>
    /// Gets or sets whether to accept the channel (default false: rejected).
    /// </summary>
    public bool Accept { get; set; }

    /// <summary>
    /// Gets or sets the message sent when the channel is rejected.
    /// </summary>
    public string? RejectMessage { get; set; }

    /// <summary>
    /// Gets or sets the reason code sent when the channel is rejected (RFC 4254 §5.1:
    /// 1 administratively prohibited, 2 connect failed, 3 unknown channel type, 4 resource shortage).
    /// </summary>
    public uint RejectReason { get; set; } = 1;

    /// <summary>
    /// Gets a task that completes with the channel once an accepted open has been confirmed to the server.
    /// </summary>
    public Task<ISshChannel> AcceptedChannel => _acceptedChannel.Task;

    /// <summary>
    /// Hands the confirmed channel to the handler that accepted it.
    /// </summary>
    /// <param name="channel">The confirmed channel.</param>
    internal void SetAcceptedChannel(ISshChannel channel) => _acceptedChannel.TrySetResult(channel);
}
