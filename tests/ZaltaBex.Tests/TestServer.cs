using ZaltaBex.Authentication;
using ZaltaBex.Core.Authentication;
using ZaltaBex.Core.Connection;
using ZaltaBex.Cryptography;
using ZaltaBex.Transport;

namespace ZaltaBex.Tests;

/// <summary>
/// The real sshd that tests/run.sh starts, and the parts <c>SshClient</c> wires together
/// (its licence check refuses without a licence, so tests start behind it).
/// </summary>
internal static class TestServer
{
    public static string Host => Get("ZALTABEX_SSH_HOST");
    public static int Port => int.Parse(Get("ZALTABEX_SSH_PORT"));
    public static string User => Get("ZALTABEX_SSH_USER");
    public static string Password => Get("ZALTABEX_SSH_PASSWORD");

    /// <summary>The folder holding the server's host key files.</summary>
    public static string HostKeyDir => Get("ZALTABEX_SSH_HOSTKEYS");

    /// <summary>The test user's authorized_keys file.</summary>
    public static string AuthorizedKeys => Get("ZALTABEX_SSH_AUTHORIZED_KEYS");

    private static string Get(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests with tests/run.sh");

    /// <summary>The algorithm lists as <c>SshClient</c> builds them by default, with the given ones replaced.</summary>
    public static SshTransportSettings Settings(
        string[]? kex = null, string[]? hostKeys = null, string[]? ciphers = null, string[]? macs = null) => new()
    {
        ClientVersion = "ZaltaBex_1.0",
        ConnectionTimeout = TimeSpan.FromSeconds(30),
        KeyExchangeAlgorithms = kex ??
            ["ecdh-sha2-nistp256", "ecdh-sha2-nistp384", "diffie-hellman-group16-sha512", "diffie-hellman-group14-sha256"],
        HostKeyAlgorithms = hostKeys ??
            ["ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-512", "rsa-sha2-256"],
        EncryptionAlgorithmsClientToServer = ciphers ?? DefaultCiphers,
        EncryptionAlgorithmsServerToClient = ciphers ?? DefaultCiphers,
        MacAlgorithmsClientToServer = macs ?? DefaultMacs,
        MacAlgorithmsServerToClient = macs ?? DefaultMacs,
        CompressionAlgorithmsClientToServer = ["none"],
        CompressionAlgorithmsServerToClient = ["none"]
    };

    private static readonly string[] DefaultCiphers =
        ["chacha20-poly1305@openssh.com", "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "aes256-ctr", "aes192-ctr", "aes128-ctr"];

    private static readonly string[] DefaultMacs =
        ["hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com", "hmac-sha2-256", "hmac-sha2-512"];

    /// <summary>Opens the TCP stream and the transport as <c>SshClient.CreateDependenciesAsync</c> does, without connecting.</summary>
    public static async Task<SshTransport> CreateTransportAsync(SshTransportSettings? settings = null)
    {
        var stream = await TcpNetworkStream.ConnectAsync(Host, Port, CancellationToken.None);
        return new SshTransport(stream, ProductionAlgorithmRegistry.Instance, settings ?? Settings());
    }

    /// <summary>A transport after version exchange and key exchange.</summary>
    public static async Task<SshTransport> ConnectAsync(SshTransportSettings? settings = null)
    {
        var transport = await CreateTransportAsync(settings);
        await transport.ConnectAsync();
        return transport;
    }

    /// <summary>A connection authenticated with the test password and a started channel manager.</summary>
    public static async Task<TestConnection> OpenAsync()
    {
        var transport = await ConnectAsync();
        var result = await new AuthenticationService().AuthenticateAsync(transport, new PasswordCredential(User, Password));
        Assert.Equal(AuthResult.Success, result);
        var channels = new ChannelManager(transport);
        channels.Start();
        return new TestConnection(transport, channels);
    }
}

/// <summary>An authenticated transport with its channel manager.</summary>
internal sealed record TestConnection(SshTransport Transport, ChannelManager Channels) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        await Channels.DisposeAsync();
        await Transport.DisposeAsync();
    }
}
