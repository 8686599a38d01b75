namespace ZaltaBex.Common;

/// <summary>
/// Thrown when the SSH connection or its transport layer fails.
/// </summary>
public class SshConnectionException : SshException
{
    /// <summary>Creates an exception with a message.</summary>
    public SshConnectionException(string message) : base(message)
    {
    }

    /// <summary>Creates an exception with a message and the exception that caused it.</summary>
    public SshConnectionException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>Creates an exception with a message and the disconnect reason (RFC 4253 §11.1).</summary>
    public SshConnectionException(string message, SshDisconnectReason reason) : base(message)
    {
        Reason = reason;
    }

    /// <summary>The disconnect reason, when the failure carries one.</summary>
    public SshDisconnectReason? Reason { get; }
}
