namespace ZaltaBex.Common;

/// <summary>
/// Base exception for SSH protocol and client errors.
/// </summary>
public class SshException : Exception
{
    /// <summary>Creates an exception with a message.</summary>
    public SshException(string message) : base(message)
    {
    }

    /// <summary>Creates an exception with a message and the exception that caused it.</summary>
    public SshException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
