namespace ZaltaBex.Common;

/// <summary>
/// Thrown when an operation on an SSH channel fails.
/// </summary>
public class SshChannelException : SshException
{
    /// <summary>Creates an exception for the channel with the given local id.</summary>
    public SshChannelException(string message, uint channelId) : base(message)
    {
        ChannelId = channelId;
    }

    /// <summary>The local id of the channel.</summary>
    public uint ChannelId { get; }
}
