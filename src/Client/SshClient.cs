/*
 * Wraps an SSH connection in a state machine that moves from Disconnected through Connecting and
 * Connected to Authenticated, and back to Disconnected on DisconnectAsync or when the transport
 * reports a disconnect. The constructor checks the licence and takes one licence connection, which
 * DisposeAsync gives back. When no transport is injected, ConnectAsync builds the TCP stream,
 * transport, authentication service and channel manager itself, and the client then owns that
 * transport. Authentication must follow ConnectAsync. Commands, shells, subsystems and port
 * forwarding all need the Authenticated state and go through the shared channel manager, which is
 * started only once authentication succeeds.
 */
using ZaltaBex.Authentication;
using ZaltaBex.Common;
using ZaltaBex.Connection;
using ZaltaBex.Core.Authentication;
using ZaltaBex.Core.Connection;
using ZaltaBex.Cryptography;
using ZaltaBex.Licensing;
using ZaltaBex.Transport;

namespace ZaltaBex.Client;

/// <summary>
/// High-level SSH client with complete SSH2 protocol implementation.
/// Supports shell, exec, subsystems, and port forwarding capabilities.
/// </summary>
public sealed class SshClient : IAsyncDisposable
{
    private readonly SshClientSettings _settings;
    /// <summary>
    /// Null until it is injected through the constructor or built by CreateDependenciesAsync;
    /// ReleaseOwnedTransportAsync sets it back to null after a failed connect on a self-built
    /// transport.
    /// </summary>
    private ISshTransport? _transport;
    private IAuthenticationService? _authService;
    /// <summary>
    /// Shared by every channel and forwarder this client creates; AuthenticateAsync starts it after
    /// a successful login.
    /// </summary>
    private IChannelManager? _channelManager;
    /// <summary>
    /// Set once the constructor has taken a licence connection, so DisposeAsync releases the one it
    /// took.
    /// </summary>
    private readonly bool _licenseAcquired;
    /// <summary>
    /// True only when no transport was passed in; it decides whether dispose and failed connects
    /// dispose the transport or leave it to whoever supplied it.
    /// </summary>
    private readonly bool _ownsTransport;

    private SshClientState _state;
    private bool _disposed;
    /// <summary>
    /// Empty until authentication succeeds; it is copied into ConnectionInfo and cleared again on
    /// every disconnect path.
    /// </summary>
    private string _authenticatedUsername = "";

    /// <summary>
    /// Gets the current state of the client.
    /// </summary>
    public SshClientState State => _state;

    /// <summary>
    /// Gets a value indicating whether the client is connected.
    /// </summary>
    public bool IsConnected => _state is SshClientState.Connected or SshClientState.Authenticated;

    /// <summary>
    /// Gets a value indicating whether the client is authenticated.
    /// </summary>
    public bool IsAuthenticated => _state == SshClientState.Authenticated;

    /// <summary>
    /// Gets information about the current connection, or null if not connected.
    /// </summary>
    public SshConnectionInfo? ConnectionInfo { get; private set; }

    /// <summary>
    /// Event raised when the connection is disconnected.
    /// </summary>
    public event EventHandler<SshDisconnectEventArgs>? Disconnected;

    /// <summary>
    /// Event raised when the server sends its host key.
    /// </summary>
    public event EventHandler<HostKeyEventArgs>? HostKeyReceived;

    /// <summary>
    /// Creates a client with optionally pre-configured dependencies.
    /// </summary>
    public SshClient(
        SshClientSettings settings,
        ISshTransport? transport = null,
        IAuthenticationService? authService = null,
        IChannelManager? channelManager = null)
    {
        // Require BasicSsh feature - every connection needs the transport layer
        ZaltaBex.Licensing.LicenseManager.Instance.RequireFeature(
            ZaltaBex.Licensing.LicenseFeatures.BasicSsh);

        // Settings are validated before the licence connection is acquired, so null or invalid
        // settings throw without consuming a connection.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settings.Validate();

        // Acquire connection from license
        ZaltaBex.Licensing.LicenseManager.Instance.AcquireConnection();
        _licenseAcquired = true;

        _transport = transport;
        _authService = authService;
        _channelManager = channelManager;
        // With no injected transport, ConnectAsync later builds one through
        // CreateDependenciesAsync and this client disposes it.
        _ownsTransport = transport == null;

        // An injected transport is wired to the handlers here; a self-built one is wired in
        // CreateDependenciesAsync.
        if (_transport != null)
        {
            // Subscribe to transport events
            _transport.Disconnected += OnTransportDisconnected;
            _transport.HostKeyReceived += OnHostKeyReceived;
        }
    }

    /// <summary>
    /// Creates a client from host, port and credential.
    /// </summary>
    public SshClient(
        string host,
        int port,
        SshCredential credential,
        ISshTransport? transport = null,
        IAuthenticationService? authService = null,
        IChannelManager? channelManager = null)
        : this(new SshClientSettings
        {
            Host = host,
            Port = port,
            Credential = credential
        }, transport, authService, channelManager)
    {
    }

    /// <summary>
    /// Connects to the configured host and establishes the SSH transport.
    /// </summary>
    public async ValueTask ConnectAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // Only a Disconnected client may connect; a call while Connecting, Connected or
        // Authenticated throws.
        if (_state != SshClientState.Disconnected)
        {
            throw new InvalidOperationException($"Cannot connect from state {_state}");
        }

        _state = SshClientState.Connecting;

        try
        {
            // Create timeout token
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on either the caller's token or ConnectionTimeout, and
            // covers TCP connect, dependency creation and the handshake together; with the
            // 30-second default, a handshake still running after 30 s is cancelled.
            timeoutCts.CancelAfter(_settings.ConnectionTimeout);

            // Create internal components if not provided
            if (_transport == null)
            {
                // Skipped when a transport was injected, so an injected setup opens no socket
                // here.
                await CreateDependenciesAsync(timeoutCts.Token).ConfigureAwait(false);
            }

            // Establish connection via SSH transport layer (version exchange + KEX)
            await _transport!.ConnectAsync(timeoutCts.Token).ConfigureAwait(false);

            // ConnectionInfo is taken from the transport after the handshake; it records
            // isAuthenticated false and the still-empty username until AuthenticateAsync replaces
            // it.
            _state = SshClientState.Connected;

            // Create connection info
            ConnectionInfo = new SshConnectionInfo(
                _settings.Host,
                _settings.Port,
                _transport.ServerVersion,
                _transport.ClientVersion,
                _transport.SessionId,
                _transport.ActiveAlgorithms,
                _authenticatedUsername,
                isAuthenticated: false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The exception filter marks this branch as a timeout: the linked token was cancelled
            // by CancelAfter while the caller's own token was not. Cancellation by the caller
            // skips this branch and is wrapped by the general handler below as a connection
            // failure.
            _state = SshClientState.Disconnected;
            // Discarding a self-built transport lets a later ConnectAsync build a new TCP
            // connection instead of reusing the one that failed.
            await ReleaseOwnedTransportAsync().ConfigureAwait(false);
            throw new SshConnectionException("Connection timed out");
        }
        catch (Exception ex)
        {
            _state = SshClientState.Disconnected;
            await ReleaseOwnedTransportAsync().ConfigureAwait(false);
            // SSH exceptions propagate unchanged; anything else is wrapped so callers see a
            // connection exception with the original as inner exception.
            if (ex is SshException) throw;
            throw new SshConnectionException("Connection failed", ex);
        }
    }

    /// <summary>
    /// Creates the SSH transport and service dependencies.
    /// </summary>
    private async ValueTask CreateDependenciesAsync(CancellationToken ct)
    {
        // A registry set in settings wins; otherwise the production registry singleton is used.
        var algorithmRegistry = _settings.AlgorithmRegistry ?? ProductionAlgorithmRegistry.Instance;

        // Create TCP connection
        var stream = await TcpNetworkStream.ConnectAsync(
            _settings.Host,
            _settings.Port,
            ct).ConfigureAwait(false);

        // Create SSH transport
        var transportSettings = new SshTransportSettings
        {
            ClientVersion = _settings.ClientVersion ?? "ZaltaBex_1.0",
            ConnectionTimeout = _settings.ConnectionTimeout,
            KeyExchangeAlgorithms = _settings.KeyExchangeAlgorithms != null
                ? new List<string>(_settings.KeyExchangeAlgorithms)
                : new[]
            {
                "ecdh-sha2-nistp256",
                "ecdh-sha2-nistp384",
                "diffie-hellman-group16-sha512",
                "diffie-hellman-group14-sha256"
            },
            HostKeyAlgorithms = _settings.HostKeyAlgorithms != null
                ? new List<string>(_settings.HostKeyAlgorithms)
                : new[]
            {
                "ecdsa-sha2-nistp256",
                "ecdsa-sha2-nistp384",
                "ecdsa-sha2-nistp521",
                "rsa-sha2-512",
                "rsa-sha2-256"
            },
            EncryptionAlgorithmsClientToServer = _settings.EncryptionAlgorithms != null
                ? new List<string>(_settings.EncryptionAlgorithms)
                : new[]
            {
                "chacha20-poly1305@openssh.com",
                "aes256-gcm@openssh.com",
                "aes128-gcm@openssh.com",
                "aes256-ctr",
                "aes192-ctr",
                "aes128-ctr"
            },
            EncryptionAlgorithmsServerToClient = _settings.EncryptionAlgorithms != null
                ? new List<string>(_settings.EncryptionAlgorithms)
                : new[]
            {
                "chacha20-poly1305@openssh.com",
                "aes256-gcm@openssh.com",
                "aes128-gcm@openssh.com",
                "aes256-ctr",
                "aes192-ctr",
                "aes128-ctr"
            },
            MacAlgorithmsClientToServer = _settings.MacAlgorithms != null
                ? new List<string>(_settings.MacAlgorithms)
                : new[]
            {
                "hmac-sha2-256-etm@openssh.com",
                "hmac-sha2-512-etm@openssh.com",
                "hmac-sha2-256",
                "hmac-sha2-512"
            },
            MacAlgorithmsServerToClient = _settings.MacAlgorithms != null
                ? new List<string>(_settings.MacAlgorithms)
                : new[]
            {
                "hmac-sha2-256-etm@openssh.com",
                "hmac-sha2-512-etm@openssh.com",
                "hmac-sha2-256",
                "hmac-sha2-512"
            },
            CompressionAlgorithmsClientToServer = _settings.CompressionAlgorithms != null
                ? new List<string>(_settings.CompressionAlgorithms)
                : new[] { "none" },
            CompressionAlgorithmsServerToClient = _settings.CompressionAlgorithms != null
                ? new List<string>(_settings.CompressionAlgorithms)
                : new[] { "none" }
        };

        // Each algorithm list is either a fresh copy of the settings list or a built-in default
        // array, so later edits to the settings lists do not reach the transport; an empty
        // settings list is passed on empty. Encryption and MAC lists are copied separately for
        // each direction, and compression defaults to none.
        _transport = new SshTransport(stream, algorithmRegistry, transportSettings);

        // Subscribe to transport events
        _transport.Disconnected += OnTransportDisconnected;
        _transport.HostKeyReceived += OnHostKeyReceived;

        // Create authentication service if not provided
        if (_authService == null)
        {
            // Injected services are kept and only missing ones are created, so a caller may inject
            // an authentication service or channel manager while the transport is still built
            // here.
            _authService = new AuthenticationService();
        }

        // Create channel manager if not provided
        if (_channelManager == null)
        {
            // The channel manager is created over this new transport, which is why
            // ReleaseOwnedTransportAsync clears both together.
            _channelManager = new ChannelManager(_transport);
        }
    }

    /// <summary>
    /// Connects to the server and authenticates using the configured credential.
    /// </summary>
    public async ValueTask ConnectAndAuthenticateAsync(CancellationToken ct = default)
    {
        // The credential is checked before connecting, so a missing one fails without opening a
        // connection.
        if (_settings.Credential == null)
        {
            throw new InvalidOperationException("Credential must be set in settings");
        }

        await ConnectAsync(ct).ConfigureAwait(false);
        // A rejected credential throws but leaves the client Connected, so the caller can dispose
        // it or call AuthenticateAsync again.
        if (!await AuthenticateAsync(_settings.Credential, ct).ConfigureAwait(false))
        {
            throw new SshException("Authentication failed");
        }
    }

    /// <summary>
    /// Authenticates with the server using the specified credential.
    /// </summary>
    public async ValueTask<bool> AuthenticateAsync(SshCredential credential, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        if (credential == null)
        {
            throw new ArgumentNullException(nameof(credential));
        }

        // Authentication is allowed only in Connected; an already authenticated client throws
        // instead of logging in again.
        if (_state != SshClientState.Connected)
        {
            throw new InvalidOperationException($"Cannot authenticate from state {_state}");
        }

        if (_authService == null || _transport == null)
        {
            throw new InvalidOperationException("Client not properly initialized");
        }

        try
        {
            var result = await _authService.AuthenticateAsync(_transport, credential, ct).ConfigureAwait(false);

            // Any AuthResult other than Success returns false and leaves the state at Connected,
            // so another credential can be tried.
            if (result == AuthResult.Success)
            {
                _state = SshClientState.Authenticated;
                _authenticatedUsername = credential.Username;
                // The channel manager starts only here, after the server accepts the user, since
                // every channel-opening method requires the Authenticated state.
                _channelManager?.Start();

                // Update connection info with authenticated user
                ConnectionInfo = new SshConnectionInfo(
                    _settings.Host,
                    _settings.Port,
                    _transport.ServerVersion,
                    _transport.ClientVersion,
                    _transport.SessionId,
                    _transport.ActiveAlgorithms,
                    _authenticatedUsername,
                    isAuthenticated: true);

                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            // Same wrapping rule as ConnectAsync: SSH exceptions pass through and others become an
            // SshException with the original inside.
            if (ex is SshException) throw;
            throw new SshException("Authentication failed", ex);
        }
    }

    /// <summary>
    /// Disconnects from the server.
    /// </summary>
    public async ValueTask DisconnectAsync(CancellationToken ct = default)
    {
        // Once disconnecting has begun, repeated or overlapping calls return at once.
        if (_state is SshClientState.Disconnected or SshClientState.Disconnecting)
            return;

        _state = SshClientState.Disconnecting;

        try
        {
            if (_transport != null)
            {
                await _transport.DisconnectAsync(
                    SshDisconnectReason.ByApplication,
                    "Client disconnecting",
                    ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // The finally resets state even when sending the disconnect message throws or is
            // cancelled, so the client ends Disconnected either way.
            _state = SshClientState.Disconnected;
            ConnectionInfo = null;
            _authenticatedUsername = "";
        }
    }

    /// <summary>
    /// Creates a command to be executed.
    /// </summary>
    public async ValueTask<SshCommand> CreateCommandAsync(string commandText, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // The authentication check comes before argument validation, so an unauthenticated client
        // throws InvalidOperationException even for empty text.
        ThrowIfNotAuthenticated();

        if (string.IsNullOrEmpty(commandText))
        {
            throw new ArgumentException("Command text cannot be empty", nameof(commandText));
        }

        if (_channelManager == null)
        {
            throw new InvalidOperationException("Client not properly initialized");
        }

        var channel = await _channelManager.OpenSessionChannelAsync(ct).ConfigureAwait(false);

        // The command receives the open session channel and OperationTimeout (one minute by
        // default); running it is left to the caller.
        return new SshCommand(channel, commandText, _settings.OperationTimeout);
    }

    /// <summary>
    /// Executes a command and returns the result.
    /// </summary>
    public async ValueTask<SshCommandResult> RunCommandAsync(string commandText, CancellationToken ct = default)
    {
        var command = await CreateCommandAsync(commandText, ct).ConfigureAwait(false);
        try
        {
            // Disposing in the finally runs whether execution completes, throws or is cancelled.
            return await command.ExecuteAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            if (command != null)
            {
                await command.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Creates a shell stream for interactive sessions.
    /// </summary>
    public async ValueTask<ShellStream> CreateShellAsync(
        PtyRequest? ptyRequest = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ThrowIfNotAuthenticated();

        if (_channelManager == null)
        {
            throw new InvalidOperationException("Client not properly initialized");
        }

        var channel = await _channelManager.OpenSessionChannelAsync(ct).ConfigureAwait(false);

        // Request PTY
        ptyRequest ??= new PtyRequest();
        // A PtyRequest with default values is used when none is given, and the terminal is
        // requested before the shell.
        var ptySuccess = await channel.RequestPtyAsync(ptyRequest, ct).ConfigureAwait(false);
        if (!ptySuccess)
        {
            // The channel is closed before throwing so a refused request does not leave an open
            // channel behind; the shell and subsystem requests follow the same pattern.
            await channel.CloseAsync(ct).ConfigureAwait(false);
            throw new SshException("Failed to allocate pseudo-terminal");
        }

        // Request shell
        var shellSuccess = await channel.RequestShellAsync(ct).ConfigureAwait(false);
        if (!shellSuccess)
        {
            await channel.CloseAsync(ct).ConfigureAwait(false);
            throw new SshException("Failed to start shell");
        }

        return new ShellStream(channel);
    }

    /// <summary>
    /// Opens a subsystem channel.
    /// </summary>
    public async ValueTask<ISessionChannel> OpenSubsystemChannelAsync(
        string subsystemName,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ThrowIfNotAuthenticated();

        if (string.IsNullOrEmpty(subsystemName))
        {
            throw new ArgumentException("Subsystem name cannot be empty", nameof(subsystemName));
        }

        if (_channelManager == null)
        {
            throw new InvalidOperationException("Client not properly initialized");
        }

        var channel = await _channelManager.OpenSessionChannelAsync(ct).ConfigureAwait(false);

        var success = await channel.RequestSubsystemAsync(subsystemName, ct).ConfigureAwait(false);
        if (!success)
        {
            await channel.CloseAsync(ct).ConfigureAwait(false);
            throw new SshException($"Failed to start subsystem '{subsystemName}'");
        }

        // Nothing here closes the channel once it is returned; the caller holds it.
        return channel;
    }

    /// <summary>
    /// Creates a local port forwarding rule.
    /// </summary>
    public async ValueTask<LocalPortForwarder> ForwardLocalPortAsync(
        string localHost, int localPort,
        string remoteHost, int remotePort,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ThrowIfNotAuthenticated();

        if (_channelManager == null)
        {
            throw new InvalidOperationException("Client not properly initialized");
        }

        // The forwarder shares the client's channel manager and is returned only after StartAsync
        // completes.
        var forwarder = new LocalPortForwarder(
            _channelManager,
            localHost,
            localPort,
            remoteHost,
            remotePort);

        await forwarder.StartAsync(ct).ConfigureAwait(false);

        return forwarder;
    }

    /// <summary>
    /// Creates a remote port forwarding rule.
    /// </summary>
    public async ValueTask<RemotePortForwarder> ForwardRemotePortAsync(
        string remoteHost, int remotePort,
        string localHost, int localPort,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ThrowIfNotAuthenticated();

        if (_channelManager == null)
        {
            throw new InvalidOperationException("Client not properly initialized");
        }

        // The remote port is converted to uint for the forwarder; in an unchecked context a value
        // such as -1 would become 4294967295.
        var forwarder = new RemotePortForwarder(
            _channelManager,
            remoteHost,
            (uint)remotePort,
            localHost,
            localPort);

        await forwarder.StartAsync(ct).ConfigureAwait(false);

        return forwarder;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // _disposed is set before any await, so a second call returns immediately and methods that
        // call ThrowIfDisposed fail from then on.
        if (_disposed) return;
        _disposed = true;

        try
        {
            // Errors in each step are swallowed so the later steps, including the licence release,
            // still run.
            await DisconnectAsync().ConfigureAwait(false);
        }
        catch
        {
            // Ignore during dispose
        }

        // Channels are disposed first, then the transport they run over.
        if (_channelManager != null)
        {
            try
            {
                await _channelManager.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Ignore
            }
        }

        if (_transport != null)
        {
            // An injected transport is only unsubscribed, not disposed; its supplier keeps control
            // of it.
            if (_ownsTransport)
            {
                try
                {
                    await _transport.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Ignore
                }
            }

            _transport.Disconnected -= OnTransportDisconnected;
            _transport.HostKeyReceived -= OnHostKeyReceived;
        }

        if (_licenseAcquired)
        {
            // Gives back the connection taken in the constructor.
            ZaltaBex.Licensing.LicenseManager.Instance.ReleaseConnection();
        }
    }

    /// <summary>
    /// Disposes a transport this client created, and the channel manager built on it, so a retry connects afresh.
    /// </summary>
    private async ValueTask ReleaseOwnedTransportAsync()
    {
        // Injected transports are left alone here, so a failed connect does not dispose what the
        // caller supplied.
        if (!_ownsTransport || _transport == null)
        {
            return;
        }

        // Handlers are detached first so nothing the transport raises while being disposed reaches
        // this client.
        _transport.Disconnected -= OnTransportDisconnected;
        _transport.HostKeyReceived -= OnHostKeyReceived;
        await _transport.DisposeAsync().ConfigureAwait(false);
        // Clearing both fields makes the next ConnectAsync call CreateDependenciesAsync again.
        _transport = null;
        _channelManager = null;
    }

    private void OnTransportDisconnected(object? sender, SshDisconnectEventArgs e)
    {
        // Applies the same reset as DisconnectAsync when the transport itself reports the
        // disconnect, then forwards the event with this client as sender.
        _state = SshClientState.Disconnected;
        ConnectionInfo = null;
        _authenticatedUsername = "";
        Disconnected?.Invoke(this, e);
    }

    /// <summary>
    /// Handles the host key verification event from the transport layer.
    /// </summary>
    private void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
    {
        // None and AutoAdd both accept any key, Strict rejects every key, and Callback hands the
        // decision to HostKeyCallback; if that callback is null, Accept keeps the value it arrived
        // with.
        switch (_settings.HostKeyVerification)
        {
            case HostKeyVerificationMode.None:
                e.Accept = true;
                break;
            case HostKeyVerificationMode.AutoAdd:
                e.Accept = true;
                break;
            case HostKeyVerificationMode.Strict:
                e.Accept = false;
                break;
            case HostKeyVerificationMode.Callback:
                if (_settings.HostKeyCallback != null)
                {
                    e.Accept = _settings.HostKeyCallback(e);
                }
                break;
        }

        // Subscribers are raised after the mode has set Accept, so they see the decision already
        // made.
        HostKeyReceived?.Invoke(this, e);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SshClient));
    }

    private void ThrowIfNotAuthenticated()
    {
        if (_state != SshClientState.Authenticated)
            throw new InvalidOperationException($"Client must be authenticated (current state: {_state})");
    }
}
