/*
 * Sends the session-specific channel requests (terminal allocation, shell, command, subsystem,
 * environment, resize and signal) over an open channel, and records the exit status or signal the
 * peer reports. Each request method checks its arguments and requires the Open state. It then
 * serializes its fields with SshDataWriter into an exactly sized buffer and passes that buffer,
 * with the request name and a want-reply flag, to ChannelManager.SendChannelRequestAsync under
 * this channel's local id. Raw packets built by the SshChannel base class go straight to the
 * transport through SendToTransportAsync.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZaltaBex.Common;
using ZaltaBex.Connection;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Connection;

/// <summary>
/// SSH session channel implementation.
/// Supports shell, exec, and subsystem requests.
/// </summary>
internal abstract class SessionChannel : SshChannel, ISessionChannel
{
    /// <summary>
    /// Every channel request goes through this manager; the same instance is also handed to the
    /// base constructor.
    /// </summary>
    private readonly ChannelManager _manager;
    /// <summary>
    /// Destination for the packets the base class builds, such as window adjusts, data, EOF and
    /// close, through SendToTransportAsync.
    /// </summary>
    private readonly ISshTransport _transport;
    /// <summary>
    /// Null until HandleExitStatus runs; exposed through ExitStatus.
    /// </summary>
    private int? _exitStatus;
    /// <summary>
    /// Null until HandleExitSignal runs, and it can stay null when the peer sends no signal name.
    /// </summary>
    private string? _exitSignal;

    #region Events

    /// <summary>
    /// Event raised when exit status is received.
    /// </summary>
    public event EventHandler<ExitStatusEventArgs>? ExitStatusReceived;

    /// <summary>
    /// Event raised when exit signal is received.
    /// </summary>
    public event EventHandler<ExitSignalEventArgs>? ExitSignalReceived;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SessionChannel"/> class.
    /// </summary>
    /// <param name="manager">The channel manager.</param>
    /// <param name="transport">The SSH transport.</param>
    /// <param name="localChannelId">The local channel ID.</param>
    /// <param name="initialWindowSize">Initial window size.</param>
    /// <param name="maxPacketSize">Maximum packet size.</param>
    protected SessionChannel(
        ChannelManager manager,
        ISshTransport transport,
        uint localChannelId,
        uint initialWindowSize,
        uint maxPacketSize)
        : base(manager, localChannelId, "session", initialWindowSize, maxPacketSize)
    {
        // The base call fixes the channel type to "session" and passes the window and packet sizes
        // through unchanged.
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    #endregion

    #region ISessionChannel Implementation

    /// <inheritdoc />
    public int? ExitStatus => _exitStatus;

    /// <inheritdoc />
    public string? ExitSignal => _exitSignal;

    /// <inheritdoc />
    public async ValueTask<bool> RequestPtyAsync(
        PtyRequest request,
        CancellationToken ct = default)
    {
        // A null request throws; a null Modes or TerminalType inside it falls back to no modes and
        // "xterm" below.
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        // Each request method checks for Open first, so a request made after a local EOF, a remote
        // EOF or a close raises SshChannelException instead of reaching the manager.
        if (State != SshChannelState.Open)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Serialize terminal modes
        var modesBytes = TerminalModes.Encode(request.Modes ?? new Dictionary<TerminalMode, uint>());

        // Build pty-req packet
        var terminalType = request.TerminalType ?? "xterm";
        // Layout is TERM as a length-prefixed string, four 32-bit dimensions, then the encoded
        // modes as a length-prefixed string. Example: "xterm" with no modes gives 4+5 + 16 + 4+1 =
        // 30 bytes, because TerminalModes.Encode returns the single end byte for an empty
        // dictionary.
        var bufferSize = 4 + terminalType.Length + // TERM
                        4 + // width chars
                        4 + // height rows
                        4 + // width pixels
                        4 + // height pixels
                        4 + modesBytes.Length; // modes

        var buffer = new byte[bufferSize];
        var writer = new SshDataWriter(buffer);

        // Written in the same order the sizes were summed, so the writer fills the buffer exactly.
        writer.WriteString(terminalType);
        writer.WriteUInt32(request.WidthChars);
        writer.WriteUInt32(request.HeightRows);
        writer.WriteUInt32(request.WidthPixels);
        writer.WriteUInt32(request.HeightPixels);
        // The encoded mode bytes go out as one string, so their terminating zero byte travels
        // inside it.
        writer.WriteString(modesBytes);

        // Send pty-req with want_reply = true
        return await _manager.SendChannelRequestAsync(
            LocalChannelId,
            "pty-req",
            true,
            buffer,
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<bool> RequestShellAsync(
        CancellationToken ct = default)
    {
        if (State != SshChannelState.Open)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // A shell request carries no fields, so the payload is empty; want_reply is set and the
        // manager's bool is returned as is.
        return await _manager.SendChannelRequestAsync(
            LocalChannelId,
            "shell",
            true,
            ReadOnlyMemory<byte>.Empty,
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<bool> RequestExecAsync(
        string command,
        CancellationToken ct = default)
    {
        // Null and empty commands both throw ArgumentNullException.
        if (string.IsNullOrEmpty(command))
            throw new ArgumentNullException(nameof(command));

        if (State != SshChannelState.Open)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Build exec packet
        var buffer = new byte[4 + Encoding.UTF8.GetByteCount(command)];
        // Example: "ls -l" gives a 9-byte buffer, a 4-byte length of 5 followed by its 5 UTF-8
        // bytes.
        var writer = new SshDataWriter(buffer);
        writer.WriteString(command);

        // Sent with want_reply set; the manager's bool is returned unchanged.
        return await _manager.SendChannelRequestAsync(
            LocalChannelId,
            "exec",
            true,
            buffer,
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<bool> RequestSubsystemAsync(
        string subsystemName,
        CancellationToken ct = default)
    {
        // Same rules as exec: a null or empty name throws, and the payload is one length-prefixed
        // UTF-8 string.
        if (string.IsNullOrEmpty(subsystemName))
            throw new ArgumentNullException(nameof(subsystemName));

        if (State != SshChannelState.Open)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Build subsystem packet
        var buffer = new byte[4 + Encoding.UTF8.GetByteCount(subsystemName)];
        var writer = new SshDataWriter(buffer);
        writer.WriteString(subsystemName);

        return await _manager.SendChannelRequestAsync(
            LocalChannelId,
            "subsystem",
            true,
            buffer,
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<bool> SetEnvironmentVariableAsync(
        string name,
        string value,
        CancellationToken ct = default)
    {
        // An empty value is allowed; only a null value is rejected.
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));
        if (value == null)
            throw new ArgumentNullException(nameof(value));

        if (State != SshChannelState.Open)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Build env packet
        var nameBytes = Encoding.UTF8.GetByteCount(name);
        var valueBytes = Encoding.UTF8.GetByteCount(value);
        // Two length-prefixed strings back to back; for example, name "LANG" and value "C" give
        // 4+4+4+1 = 13 bytes.
        var buffer = new byte[4 + nameBytes + 4 + valueBytes];
        var writer = new SshDataWriter(buffer);
        writer.WriteString(name);
        writer.WriteString(value);

        return await _manager.SendChannelRequestAsync(
            LocalChannelId,
            "env",
            true,
            buffer,
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask SendWindowChangeAsync(
        uint widthChars,
        uint heightRows,
        uint widthPixels = 0,
        uint heightPixels = 0,
        CancellationToken ct = default)
    {
        if (State != SshChannelState.Open)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Build window-change packet
        var buffer = new byte[16];
        // Four 32-bit values fill the 16 bytes exactly: columns, rows, pixel width, pixel height.
        // The pixel sizes default to 0.
        var writer = new SshDataWriter(buffer);
        writer.WriteUInt32(widthChars);
        writer.WriteUInt32(heightRows);
        writer.WriteUInt32(widthPixels);
        writer.WriteUInt32(heightPixels);

        // window-change does not want reply
        await _manager.SendChannelRequestAsync(
            LocalChannelId,
            "window-change",
            false,
            buffer,
            ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask SendSignalAsync(
        string signalName,
        CancellationToken ct = default)
    {
        // A null or empty signal name throws; any other name is sent as given.
        if (string.IsNullOrEmpty(signalName))
            throw new ArgumentNullException(nameof(signalName));

        if (State != SshChannelState.Open)
            throw new SshChannelException("Channel is not open", LocalChannelId);

        // Build signal packet
        var buffer = new byte[4 + Encoding.UTF8.GetByteCount(signalName)];
        var writer = new SshDataWriter(buffer);
        writer.WriteString(signalName);

        // signal does not want reply
        await _manager.SendChannelRequestAsync(
            LocalChannelId,
            "signal",
            false,
            buffer,
            ct).ConfigureAwait(false);
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Handles exit status from remote.
    /// </summary>
    internal void HandleExitStatus(int exitStatus)
    {
        // Stored before the event fires, so a handler reading ExitStatus already sees the new
        // value.
        _exitStatus = exitStatus;
        ExitStatusReceived?.Invoke(this, new ExitStatusEventArgs(exitStatus));
    }

    /// <summary>
    /// Handles exit signal from remote.
    /// </summary>
    internal void HandleExitSignal(string? signalName, bool coreDumped, string? errorMessage)
    {
        // The name is stored even when null, replacing any earlier one; the handlers then get all
        // three values.
        _exitSignal = signalName;
        ExitSignalReceived?.Invoke(this, new ExitSignalEventArgs(signalName, coreDumped, errorMessage));
    }

    /// <inheritdoc />
    protected override ValueTask SendToTransportAsync(
        ReadOnlyMemory<byte> payload,
        CancellationToken ct = default)
    {
        // Packets are passed on as built, with no framing added at this level.
        return _transport.SendPacketAsync(payload, ct);
    }

    #endregion
}
