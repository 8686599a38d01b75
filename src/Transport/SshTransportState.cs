namespace ZaltaBex.Transport;

/// <summary>
/// State of an <see cref="ISshTransport"/>.
/// </summary>
public enum SshTransportState
{
    /// <summary>Not connected (before <c>ConnectAsync</c>, or after the connection closed).</summary>
    Disconnected = 0,
    /// <summary>Identification and key exchange in progress.</summary>
    Connecting,
    /// <summary>Keys are in use; packets can be sent and received.</summary>
    Connected,
}
