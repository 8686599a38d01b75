namespace ZaltaBex.Client;

/// <summary>
/// State of an <see cref="SshClient"/>.
/// </summary>
public enum SshClientState
{
    /// <summary>Not connected (the initial state).</summary>
    Disconnected = 0,

    /// <summary>Connecting and securing the transport.</summary>
    Connecting,

    /// <summary>Transport secured, not yet authenticated.</summary>
    Connected,

    /// <summary>Authenticated: channels can be opened.</summary>
    Authenticated,

    /// <summary>Disconnecting.</summary>
    Disconnecting
}
