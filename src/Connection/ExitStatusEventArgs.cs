namespace ZaltaBex.Connection;

/// <summary>
/// Exit status of the remote program ("exit-status", RFC 4254 §6.10).
/// </summary>
public sealed class ExitStatusEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExitStatusEventArgs"/> class.
    /// </summary>
    /// <param name="exitStatus">The exit status.</param>
    public ExitStatusEventArgs(int exitStatus)
    {
        ExitStatus = exitStatus;
    }

    /// <summary>
    /// Gets the exit status.
    /// </summary>
    public int ExitStatus { get; }
}
