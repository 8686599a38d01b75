namespace ZaltaBex.Connection;

/// <summary>
/// The signal that ended the remote program ("exit-signal", RFC 4254 §6.10).
/// </summary>
public sealed class ExitSignalEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExitSignalEventArgs"/> class.
    /// </summary>
    /// <param name="signalName">The signal name without the "SIG" prefix (e.g. "TERM").</param>
    /// <param name="coreDumped">Whether a core was dumped.</param>
    /// <param name="errorMessage">The server's error message.</param>
    public ExitSignalEventArgs(string? signalName, bool coreDumped, string? errorMessage)
    {
        SignalName = signalName;
        CoreDumped = coreDumped;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Gets the signal name without the "SIG" prefix (e.g. "TERM").
    /// </summary>
    public string? SignalName { get; }

    /// <summary>
    /// Gets whether a core was dumped.
    /// </summary>
    public bool CoreDumped { get; }

    /// <summary>
    /// Gets the server's error message.
    /// </summary>
    public string? ErrorMessage { get; }
}
