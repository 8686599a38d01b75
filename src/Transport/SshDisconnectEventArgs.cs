using ZaltaBex.Common;

namespace ZaltaBex.Transport;

/// <summary>
/// Raised when the transport connection ends.
/// </summary>
public sealed class SshDisconnectEventArgs : EventArgs
{
    /// <summary>Creates the arguments.</summary>
    public SshDisconnectEventArgs(SshDisconnectReason reason, string description)
    {
        Reason = reason;
        Description = description;
    }

    /// <summary>Reason code (RFC 4253 §11.1).</summary>
    public SshDisconnectReason Reason { get; }

    /// <summary>Description of the reason.</summary>
    public string Description { get; }
}
