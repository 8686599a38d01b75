/*
 * Builds SshClient instances whose TCP connection and transport are created up front rather than
 * inside ConnectAsync. CreateAsync resolves the algorithm registry, opens the socket and builds
 * the transport, using default or copied algorithm lists. It also creates an authentication
 * service and a channel manager, and injects all three into the client. The password and key
 * variants only build settings and delegate to CreateAsync. The connect variants then call
 * ConnectAsync or ConnectAndAuthenticateAsync and dispose the client if that step throws, so a
 * failed call hands back no client.
 */
using ZaltaBex.Authentication;
using ZaltaBex.Core.Authentication;
using ZaltaBex.Core.Connection;
using ZaltaBex.Cryptography;
using ZaltaBex.Transport;

namespace ZaltaBex.Client;

/// <summary>
/// Factory for creating SSH client instances.
/// </summary>
public static class SshClientFactory
{
    /// <summary>
    /// Creates a new SSH client with the specified settings.
    /// </summary>
    public static async ValueTask<SshClient> CreateAsync(
        SshClientSettings settings,
        ISshAlgorithmRegistry? algorithmRegistry = null,
        CancellationToken ct = default)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        // Settings are validated here, before a socket opens; the client constructor validates
        // them again.
        settings.Validate();

        // The order is the argument, then settings.AlgorithmRegistry, then the production
        // singleton, so a registry passed here overrides one in settings.
        var registry = algorithmRegistry
            ?? settings.AlgorithmRegistry
            ?? ProductionAlgorithmRegistry.Instance;

        // Create TCP connection
        var stream = await TcpNetworkStream.ConnectAsync(
            settings.Host,
            settings.Port,
            ct).ConfigureAwait(false);

        // Create SSH transport settings
        var transportSettings = new SshTransportSettings
        {
            ClientVersion = settings.ClientVersion ?? "ZaltaBex_1.0",
            ConnectionTimeout = settings.ConnectionTimeout,
            KeyExchangeAlgorithms = settings.KeyExchangeAlgorithms != null
                ? new List<string>(settings.KeyExchangeAlgorithms)
                : new[]
            {
                "ecdh-sha2-nistp256",
                "ecdh-sha2-nistp384",
                "diffie-hellman-group16-sha512",
                "diffie-hellman-group14-sha256"
            },
            HostKeyAlgorithms = settings.HostKeyAlgorithms != null
                ? new List<string>(settings.HostKeyAlgorithms)
                : new[]
            {
                "ecdsa-sha2-nistp256",
                "ecdsa-sha2-nistp384",
                "ecdsa-sha2-nistp521",
                "rsa-sha2-512",
                "rsa-sha2-256"
            },
            EncryptionAlgorithmsClientToServer = settings.EncryptionAlgorithms != null
                ? new List<string>(settings.EncryptionAlgorithms)
                : new[]
            {
                "chacha20-poly1305@openssh.com",
                "aes256-gcm@openssh.com",
                "aes128-gcm@openssh.com",
                "aes256-ctr",
                "aes192-ctr",
                "aes128-ctr"
            },
            EncryptionAlgorithmsServerToClient = settings.EncryptionAlgorithms != null
                ? new List<string>(settings.EncryptionAlgorithms)
                : new[]
            {
                "chacha20-poly1305@openssh.com",
                "aes256-gcm@openssh.com",
                "aes128-gcm@openssh.com",
                "aes256-ctr",
                "aes192-ctr",
                "aes128-ctr"
            },
            MacAlgorithmsClientToServer = settings.MacAlgorithms != null
                ? new List<string>(settings.MacAlgorithms)
                : new[]
            {
                "hmac-sha2-256-etm@openssh.com",
                "hmac-sha2-512-etm@openssh.com",
                "hmac-sha2-256",
                "hmac-sha2-512"
            },
            MacAlgorithmsServerToClient = settings.MacAlgorithms != null
                ? new List<string>(settings.MacAlgorithms)
                : new[]
            {
                "hmac-sha2-256-etm@openssh.com",
                "hmac-sha2-512-etm@openssh.com",
                "hmac-sha2-256",
                "hmac-sha2-512"
            },
            CompressionAlgorithmsClientToServer = settings.CompressionAlgorithms != null
                ? new List<string>(settings.CompressionAlgorithms)
                : new[] { "none" },
            CompressionAlgorithmsServerToClient = settings.CompressionAlgorithms != null
                ? new List<string>(settings.CompressionAlgorithms)
                : new[] { "none" }
        };

        // Create SSH transport
        var transport = new SshTransport(stream, registry, transportSettings);

        // Create authentication service
        var authService = new AuthenticationService();

        // Create channel manager
        var channelManager = new ChannelManager(transport);

        // Create SSH client with pre-configured dependencies; if it refuses (licence), close the connection just opened
        try
        {
            // Because the transport is injected, the client's ConnectAsync skips its own
            // dependency creation and runs the handshake over this already open socket; the
            // default algorithm lists above are the same ones the client uses on its own path.
            return new SshClient(settings, transport, authService, channelManager);
        }
        catch
        {
            // The client constructor throws when RequireFeature, Validate or AcquireConnection
            // throws; disposing the transport here closes the socket opened above before the
            // exception is rethrown.
            await transport.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Creates a new SSH client with password authentication.
    /// </summary>
    public static async ValueTask<SshClient> CreateWithPasswordAsync(
        string host,
        int port,
        string username,
        string password,
        ISshAlgorithmRegistry? algorithmRegistry = null,
        CancellationToken ct = default)
    {
        // Only host, port and credential are set; every other setting keeps its default, including
        // AutoAdd host key verification and the 30-second connection timeout.
        var settings = new SshClientSettings
        {
            Host = host,
            Port = port,
            Credential = new PasswordCredential(username, password)
        };

        return await CreateAsync(settings, algorithmRegistry, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a new SSH client with public key authentication.
    /// </summary>
    public static async ValueTask<SshClient> CreateWithKeyAsync(
        string host,
        int port,
        string username,
        SshPrivateKey privateKey,
        ISshAlgorithmRegistry? algorithmRegistry = null,
        CancellationToken ct = default)
    {
        // The key is checked before settings are built or any socket is opened.
        if (privateKey == null)
            throw new ArgumentNullException(nameof(privateKey));

        var settings = new SshClientSettings
        {
            Host = host,
            Port = port,
            Credential = new PrivateKeyCredential(username, privateKey)
        };

        return await CreateAsync(settings, algorithmRegistry, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a client and connects.
    /// </summary>
    public static async ValueTask<SshClient> CreateAndConnectAsync(
        SshClientSettings settings,
        ISshAlgorithmRegistry? algorithmRegistry = null,
        CancellationToken ct = default)
    {
        // The client returned here already holds an open TCP connection and a licence connection.
        var client = await CreateAsync(settings, algorithmRegistry, ct).ConfigureAwait(false);

        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
            return client;
        }
        catch
        {
            // Disposing the client disconnects it and releases its licence connection before the
            // exception is rethrown.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Creates a client, connects, and authenticates.
    /// </summary>
    public static async ValueTask<SshClient> CreateConnectAndAuthenticateAsync(
        SshClientSettings settings,
        ISshAlgorithmRegistry? algorithmRegistry = null,
        CancellationToken ct = default)
    {
        // Checked before CreateAsync so a missing credential throws without opening a TCP
        // connection or taking a licence connection.
        if (settings.Credential == null)
        {
            throw new InvalidOperationException("Credential must be set in settings for authentication");
        }

        var client = await CreateAsync(settings, algorithmRegistry, ct).ConfigureAwait(false);

        try
        {
            // A failed connect and a rejected credential, which ConnectAndAuthenticateAsync
            // reports as an SshException, both reach the catch below.
            await client.ConnectAndAuthenticateAsync(ct).ConfigureAwait(false);
            return client;
        }
        catch
        {
            // The client is disposed on any failure, including cancellation through ct, so the
            // caller never receives one that is half connected.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
