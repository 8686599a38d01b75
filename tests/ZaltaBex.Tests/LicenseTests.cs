/*
 * Checks that with no licence installed the licensing gate refuses SSH work. Both SshClient
 * constructors throw LicenseException with FeatureNotLicensed before any connect is tried. Each
 * SshClientFactory entry point connects over TCP, then closes that socket when the constructor
 * refuses. The shared LicenseManager.Instance refuses every feature. A theory builds License
 * values per tier from the default feature and limit helpers and checks validity and expiry. The
 * last test counts connections on the shared manager against the one connection the empty licence
 * allows.
 */
using System.Net;
using System.Net.Sockets;
using ZaltaBex.Authentication;
using ZaltaBex.Client;
using ZaltaBex.Core.Authentication;
using ZaltaBex.Licensing;

namespace ZaltaBex.Tests;

/// <summary>Job 14: without a licence nothing passes the check; the licence rules on built values.</summary>
public class LicenseTests
{
    [Fact]
    public void SshClientRefusesBeforeConnecting()
    {
        // A port nothing listens on: the refusal must come before any connection attempt.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 makes the OS pick a free port. Stopping the listener at once leaves nothing
        // listening there, so a real connect attempt would fail with a socket error instead of a
        // LicenseException.
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var credential = new PasswordCredential("user", "password");

        // Both constructor overloads are covered: the settings object and the host, port and
        // credential form.
        var first = Assert.Throws<LicenseException>(() => new SshClient(new SshClientSettings { Host = "127.0.0.1", Port = port, Credential = credential }));
        var second = Assert.Throws<LicenseException>(() => new SshClient("127.0.0.1", port, credential));

        Assert.Equal(LicenseErrorType.FeatureNotLicensed, first.ErrorType);
        Assert.Equal(LicenseErrorType.FeatureNotLicensed, second.ErrorType);
        // Every declared LicenseFeatures value must be refused by the singleton, so no feature
        // stays open without a licence.
        foreach (var feature in Enum.GetValues<LicenseFeatures>())
            Assert.Throws<LicenseException>(() => LicenseManager.Instance.RequireFeature(feature));
    }

    [Fact]
    public async Task EveryFactoryMethodEndsInLicenceExceptionAndClosesItsSocket()
    {
        // A listener of our own stands in for the server: the factory connects TCP, then the SshClient constructor refuses.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // This listener stays started, so a factory's TCP connect succeeds and waits in the accept
        // queue.
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var settings = new SshClientSettings { Host = "127.0.0.1", Port = port, Credential = new PasswordCredential("user", "password") };
        // The key only has to exist to call CreateWithKeyAsync; the licence refusal comes before
        // authentication.
        using var key = new Ed25519PrivateKey(new byte[32], new byte[32]);
        Func<Task>[] calls =
        [
            async () => await SshClientFactory.CreateAsync(settings),
            async () => await SshClientFactory.CreateWithPasswordAsync("127.0.0.1", port, "user", "password"),
            async () => await SshClientFactory.CreateWithKeyAsync("127.0.0.1", port, "user", key),
            async () => await SshClientFactory.CreateAndConnectAsync(settings),
            async () => await SshClientFactory.CreateConnectAndAuthenticateAsync(settings),
        ];
        try
        {
            foreach (var call in calls)
            {
                // A fresh five-second token per call bounds the accept and the receive, so a
                // missing connection or an unclosed socket fails the test instead of hanging it.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var ex = await Assert.ThrowsAsync<LicenseException>(call);
                Assert.Equal(LicenseErrorType.FeatureNotLicensed, ex.ErrorType);

                // The connection was made, and closed again when the constructor refused.
                using var accepted = await listener.AcceptSocketAsync(cts.Token);
                // A receive of 0 bytes is end of stream, meaning the client side shut the socket.
                // An open socket would block until the token cancels.
                Assert.Equal(0, await accepted.ReceiveAsync(new byte[16], SocketFlags.None, cts.Token));
            }
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails partway through the
            // loop.
            listener.Stop();
        }
    }

    [Theory]
    [InlineData(LicenseType.None, 1, false, false)]
    [InlineData(LicenseType.Trial, 2, true, true)]
    [InlineData(LicenseType.Developer, 5, true, false)]
    [InlineData(LicenseType.Team, 25, true, true)]
    [InlineData(LicenseType.Enterprise, 0, true, true)]
    public void TierGrantsItsFeaturesAndLimitUntilExpiry(LicenseType type, int limit, bool ssh, bool forwarding)
    {
        // The built licences differ only in ExpirationDate, so the expiry checks are kept apart
        // from the tier defaults.
        License Build(DateTime? expires) => new()
        {
            Type = type,
            Features = License.GetDefaultFeatures(type),
            MaxConnections = License.GetDefaultConnectionLimit(type),
            ExpirationDate = expires,
        };
        var current = Build(DateTime.UtcNow.AddDays(30));
        var expired = Build(DateTime.UtcNow.AddDays(-1));

        // The limit comes from the tier default. For example, the Team row expects 25 and the
        // Enterprise row expects the value 0.
        Assert.Equal(limit, current.MaxConnections);
        // The None row expects even an unexpired None licence to be invalid.
        Assert.Equal(ssh, current.IsValid);
        Assert.Equal(ssh, current.HasFeature(LicenseFeatures.BasicSsh) && current.HasFeature(LicenseFeatures.Sftp));
        Assert.Equal(forwarding, current.HasFeature(LicenseFeatures.PortForwarding));
        // With a null ExpirationDate, BasicSsh follows the tier alone.
        Assert.Equal(ssh, Build(null).HasFeature(LicenseFeatures.BasicSsh));
        Assert.True(expired.IsExpired);
        Assert.False(expired.IsValid);
        // After expiry HasFeature answers false, even for a feature the tier grants.
        Assert.False(expired.HasFeature(LicenseFeatures.BasicSsh));
    }

    [Fact]
    public void ManagerCountsConnectionsAgainstTheEmptyLicenceLimit()
    {
        // License.Empty allows one connection; nothing else in the tests acquires (SshClient never gets past RequireFeature).
        Assert.False(License.Empty.IsValid);
        Assert.Equal(1, License.Empty.MaxConnections);
        var manager = LicenseManager.Instance;
        manager.ReleaseConnection(); // a release without acquire must not make room for a second connection
        // This takes the single slot, so the next acquire must be refused.
        manager.AcquireConnection();
        try
        {
            var ex = Assert.Throws<LicenseException>(manager.AcquireConnection);
            Assert.Equal(LicenseErrorType.ConnectionLimitReached, ex.ErrorType);
        }
        finally
        {
            // Releasing in finally frees the slot even if an assertion fails, because the manager
            // is shared with the other tests.
            manager.ReleaseConnection();
        }

        // This acquire succeeds only if the refused acquire took no slot.
        manager.AcquireConnection();
        manager.ReleaseConnection();
    }
}
