namespace ZaltaBex.Connection;

/// <summary>
/// State of an SSH channel.
/// </summary>
public enum SshChannelState
{
    /// <summary>Open requested, not yet confirmed.</summary>
    Initial,

    /// <summary>Open: data flows both ways.</summary>
    Open,

    /// <summary>This side sent EOF.</summary>
    LocalEof,

    /// <summary>The peer sent EOF.</summary>
    RemoteEof,

    /// <summary>The peer sent EOF (same value as <see cref="RemoteEof"/>).</summary>
    EofReceived = RemoteEof,

    /// <summary>This side sent CLOSE and waits for the peer's.</summary>
    LocalClose,

    /// <summary>Closed.</summary>
    Closed
}
