namespace ZaltaBex.Common;

/// <summary>
/// Severity of a log entry.
/// </summary>
public enum SshLogLevel
{
    /// <summary>Detailed tracing.</summary>
    Trace,
    /// <summary>Debugging information.</summary>
    Debug,
    /// <summary>Normal operation.</summary>
    Information,
    /// <summary>Something unexpected that does not stop the operation.</summary>
    Warning,
    /// <summary>A failure.</summary>
    Error,
}
