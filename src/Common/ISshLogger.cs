namespace ZaltaBex.Common;

/// <summary>
/// Receives log messages from the SSH library.
/// </summary>
public interface ISshLogger
{
    /// <summary>Writes a log entry.</summary>
    /// <param name="level">Severity of the entry.</param>
    /// <param name="message">The message.</param>
    /// <param name="exception">The related exception, if any.</param>
    void Log(SshLogLevel level, string message, Exception? exception);
}
