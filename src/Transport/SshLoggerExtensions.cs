using ZaltaBex.Common;

namespace ZaltaBex.Transport;

/// <summary>
/// Internal convenience extension methods for SSH logger operations.
/// </summary>
internal static class SshLoggerExtensions
{
    /// <summary>
    /// Logs a trace-level message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    public static void LogTrace(this ISshLogger logger, string message)
    {
        logger?.Log(SshLogLevel.Trace, message, null);
    }

    /// <summary>
    /// Logs a debug-level message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    public static void LogDebug(this ISshLogger logger, string message)
    {
        logger?.Log(SshLogLevel.Debug, message, null);
    }

    /// <summary>
    /// Logs an informational message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    public static void LogInfo(this ISshLogger logger, string message)
    {
        logger?.Log(SshLogLevel.Information, message, null);
    }

    /// <summary>
    /// Logs a warning-level message.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    public static void LogWarning(this ISshLogger logger, string message)
    {
        logger?.Log(SshLogLevel.Warning, message, null);
    }

    /// <summary>
    /// Logs an error-level message with an exception.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="message">The message to log.</param>
    /// <param name="exception">The exception to log.</param>
    public static void LogError(this ISshLogger logger, string message, Exception? exception = null)
    {
        logger?.Log(SshLogLevel.Error, message, exception);
    }
}
