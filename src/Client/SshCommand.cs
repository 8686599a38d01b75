using System.Text;
using ZaltaBex.Common;
using ZaltaBex.Connection;

namespace ZaltaBex.Client;

/// <summary>
/// SSH command execution result
/// </summary>
public sealed class SshCommandResult
{
    /// <summary>
    /// Standard output
    /// </summary>
    public string Output { get; }

    /// <summary>
    /// Standard error output
    /// </summary>
    public string Error { get; }

    /// <summary>
    /// Exit status code
    /// </summary>
    public int ExitStatus { get; }

    /// <summary>
    /// Exit status code (alias for ExitStatus)
    /// </summary>
    public int ExitCode => ExitStatus;

    /// <summary>
    /// Error output (alias for Error)
    /// </summary>
    public string ErrorOutput => Error;

    /// <summary>
    /// Whether the command succeeded (exit status 0)
    /// </summary>
    public bool IsSuccess => ExitStatus == 0;

    internal SshCommandResult(string output, string error, int exitStatus)
    {
        Output = output ?? "";
        Error = error ?? "";
        ExitStatus = exitStatus;
    }

    /// <summary>
    /// Returns a string representation of the command result
    /// </summary>
    public override string ToString()
    {
        return $"Exit Status: {ExitStatus}, Output: {Output.Length} chars, Error: {Error.Length} chars";
    }
}

/// <summary>
/// SSH command execution
/// </summary>
public sealed class SshCommand : IAsyncDisposable
{
    private readonly ISessionChannel _channel;
    private readonly string _commandText;
    private readonly TimeSpan _timeout;
    private readonly MemoryStream _outputStream = new();
    private readonly MemoryStream _errorStream = new();
    private readonly SemaphoreSlim _executionLock = new(1, 1);
    private bool _executed;
    private bool _disposed;

    /// <summary>
    /// Command text to execute
    /// </summary>
    public string CommandText => _commandText;

    /// <summary>
    /// Standard output stream
    /// </summary>
    public Stream OutputStream => _outputStream;

    /// <summary>
    /// Standard error stream
    /// </summary>
    public Stream ErrorStream => _errorStream;

    /// <summary>
    /// Command exit status (null if not finished)
    /// </summary>
    public int? ExitStatus { get; private set; }

    /// <summary>
    /// Whether the command has been executed
    /// </summary>
    public bool HasExecuted => _executed;

    /// <summary>
    /// Creates a new SSH command instance
    /// </summary>
    internal SshCommand(ISessionChannel channel, string commandText, TimeSpan timeout)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _commandText = commandText ?? throw new ArgumentNullException(nameof(commandText));
        _timeout = timeout;

        // Subscribe to channel events
        _channel.DataReceived += OnDataReceived;
        _channel.ExtendedDataReceived += OnExtendedDataReceived;
        _channel.ExitStatusReceived += OnExitStatusReceived;
    }

    /// <summary>
    /// Executes the command asynchronously
    /// </summary>
    public async ValueTask<SshCommandResult> ExecuteAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await _executionLock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            if (_executed)
            {
                throw new InvalidOperationException("Command has already been executed");
            }

            _executed = true;

            // Request command execution
            if (!await _channel.RequestExecAsync(_commandText, ct).ConfigureAwait(false))
            {
                throw new SshException("Failed to execute command");
            }

            // Wait for command completion with timeout
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(_timeout);

            try
            {
                await WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Command execution timed out after {_timeout.TotalSeconds} seconds");
            }

            return new SshCommandResult(
                GetOutputString(),
                GetErrorString(),
                ExitStatus ?? -1
            );
        }
        finally
        {
            _executionLock.Release();
        }
    }

    /// <summary>
    /// Executes the command and returns its standard output
    /// </summary>
    public async ValueTask<string> ExecuteAndGetOutputAsync(CancellationToken ct = default)
    {
        var result = await ExecuteAsync(ct).ConfigureAwait(false);
        return result.Output;
    }

    /// <summary>
    /// Gets the command output as a string
    /// </summary>
    public string GetOutputString(Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;
        return encoding.GetString(_outputStream.ToArray());
    }

    /// <summary>
    /// Gets the error output as a string
    /// </summary>
    public string GetErrorString(Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;
        return encoding.GetString(_errorStream.ToArray());
    }

    private async ValueTask WaitForExitAsync(CancellationToken ct)
    {
        // Poll for completion: the exit status may come before the last output, so wait for EOF as well
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Done once the channel is closed, or EOF and the exit status have both arrived
            var state = _channel.State;
            if (state == SshChannelState.Closed || (state == SshChannelState.EofReceived && ExitStatus.HasValue))
            {
                break;
            }

            await Task.Delay(10, ct).ConfigureAwait(false);
        }

        await Task.Delay(50, ct).ConfigureAwait(false);
    }

    private void OnDataReceived(object? sender, ChannelDataEventArgs e)
    {
        if (e.Data.Length > 0)
        {
            _outputStream.Write(e.Data.Span);
        }
    }

    private void OnExtendedDataReceived(object? sender, ChannelExtendedDataEventArgs e)
    {
        // Extended data type 1 is stderr
        if (e.DataType == 1 && e.Data.Length > 0)
        {
            _errorStream.Write(e.Data.Span);
        }
    }

    private void OnExitStatusReceived(object? sender, ExitStatusEventArgs e)
    {
        ExitStatus = e.ExitStatus;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SshCommand));
        }
    }

    /// <summary>
    /// Disposes the command and releases resources
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Unsubscribe from events
        _channel.DataReceived -= OnDataReceived;
        _channel.ExtendedDataReceived -= OnExtendedDataReceived;
        _channel.ExitStatusReceived -= OnExitStatusReceived;

        _executionLock.Dispose();
        _outputStream.Dispose();
        _errorStream.Dispose();

        if (_channel is IAsyncDisposable disposableChannel)
        {
            try
            {
                await disposableChannel.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Ignore errors when disposing
            }
        }
    }
}
