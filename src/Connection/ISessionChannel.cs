namespace ZaltaBex.Connection;

/// <summary>
/// A "session" channel: runs a shell, a command or a subsystem (RFC 4254 §6).
/// </summary>
public interface ISessionChannel : ISshChannel
{
    /// <summary>
    /// Raised when the server reports the exit status of the remote program.
    /// </summary>
    event EventHandler<ExitStatusEventArgs>? ExitStatusReceived;

    /// <summary>
    /// Raised when the server reports that the remote program was ended by a signal.
    /// </summary>
    event EventHandler<ExitSignalEventArgs>? ExitSignalReceived;

    /// <summary>
    /// Requests a pseudo-terminal ("pty-req").
    /// </summary>
    /// <param name="request">Terminal type, size and modes.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the server granted the request.</returns>
    ValueTask<bool> RequestPtyAsync(PtyRequest request, CancellationToken ct = default);

    /// <summary>
    /// Starts the user's shell ("shell").
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the server started it.</returns>
    ValueTask<bool> RequestShellAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs a command ("exec").
    /// </summary>
    /// <param name="command">The command line.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the server started it.</returns>
    ValueTask<bool> RequestExecAsync(string command, CancellationToken ct = default);

    /// <summary>
    /// Starts a subsystem such as "sftp" ("subsystem").
    /// </summary>
    /// <param name="subsystemName">The subsystem name.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the server started it.</returns>
    ValueTask<bool> RequestSubsystemAsync(string subsystemName, CancellationToken ct = default);

    /// <summary>
    /// Sets an environment variable for the program started later on this channel ("env").
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="value">The variable value.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the server accepted the variable.</returns>
    ValueTask<bool> SetEnvironmentVariableAsync(string name, string value, CancellationToken ct = default);

    /// <summary>
    /// Reports a new terminal size ("window-change").
    /// </summary>
    /// <param name="widthChars">Width in characters.</param>
    /// <param name="heightRows">Height in rows.</param>
    /// <param name="widthPixels">Width in pixels.</param>
    /// <param name="heightPixels">Height in pixels.</param>
    /// <param name="ct">Cancellation token.</param>
    ValueTask SendWindowChangeAsync(uint widthChars, uint heightRows, uint widthPixels = 0, uint heightPixels = 0, CancellationToken ct = default);

    /// <summary>
    /// Sends a signal such as "TERM" (without the "SIG" prefix) to the remote program ("signal").
    /// </summary>
    /// <param name="signalName">The signal name.</param>
    /// <param name="ct">Cancellation token.</param>
    ValueTask SendSignalAsync(string signalName, CancellationToken ct = default);
}
