/*
 * Tests the SSH transport against the sshd described by the test environment: one negotiated
 * algorithm at a time, the failure, rejection and disconnect paths, and host key parsing. Each
 * connecting test builds settings through Offer, which narrows a single algorithm list in
 * TestServer.Settings, then opens a transport and connects. Host key results are checked against
 * the server's .pub files and against fingerprints printed by ssh-keygen, through PubFile and
 * KeygenFingerprint. CountingStream wraps the TCP stream so a test can see whether any write
 * follows the host key check.
 */
using System.Diagnostics;
using ZaltaBex.Common;
using ZaltaBex.Cryptography;
using ZaltaBex.HostKeys;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Tests;

/// <summary>Jobs 1, 2, 13 and the host key part of 15: the transport against the real sshd.</summary>
public class TransportTests
{
    /// <summary>
    /// Each case offers exactly one algorithm of one kind while the other lists keep their
    /// defaults, so a successful connect shows that this algorithm was negotiated and works.
    /// </summary>
    [Theory]
    [InlineData("kex", "ecdh-sha2-nistp256")]
    [InlineData("kex", "ecdh-sha2-nistp384")]
    [InlineData("kex", "diffie-hellman-group16-sha512")]
    [InlineData("kex", "diffie-hellman-group14-sha256")]
    [InlineData("hostkey", "ecdsa-sha2-nistp256")]
    [InlineData("hostkey", "ecdsa-sha2-nistp384")]
    [InlineData("hostkey", "ecdsa-sha2-nistp521")]
    [InlineData("hostkey", "rsa-sha2-512")]
    [InlineData("hostkey", "rsa-sha2-256")]
    [InlineData("hostkey", "ssh-ed25519")]
    [InlineData("cipher", "chacha20-poly1305@openssh.com")]
    [InlineData("cipher", "aes256-gcm@openssh.com")]
    [InlineData("cipher", "aes128-gcm@openssh.com")]
    [InlineData("cipher", "aes256-ctr")]
    [InlineData("cipher", "aes192-ctr")]
    [InlineData("cipher", "aes128-ctr")]
    [InlineData("mac", "hmac-sha2-256")]
    [InlineData("mac", "hmac-sha2-512")]
    [InlineData("mac", "hmac-sha2-256-etm@openssh.com")]
    [InlineData("mac", "hmac-sha2-512-etm@openssh.com")]
    public async Task EachAlgorithmAloneConnectsAndCarriesPackets(string kind, string name)
    {
        await using var transport = await TestServer.CreateTransportAsync(Offer(kind, name));
        HostKeyEventArgs? hostKey = null;
        // The handler records the event and also sets Accept, because a handler that leaves Accept
        // unset makes the connect fail, as RejectedHostKeyAbortsAndSendsNothingMore checks.
        transport.HostKeyReceived += (_, e) => { hostKey = e; e.Accept = true; };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        await transport.ConnectAsync(cts.Token);

        Assert.Equal(SshTransportState.Connected, transport.State);
        Assert.StartsWith("SSH-2.0-OpenSSH", transport.ServerVersion);
        Assert.NotEmpty(transport.SessionId!);
        SshAlgorithmSet algorithms = transport.ActiveAlgorithms!;
        // Ciphers and MACs are negotiated per direction, so for those kinds both directions must
        // equal the single offered name.
        string[] negotiated = kind switch
        {
            "kex" => [algorithms.KeyExchange],
            "hostkey" => [algorithms.HostKey],
            "cipher" => [algorithms.EncryptionClientToServer, algorithms.EncryptionServerToClient],
            _ => [algorithms.MacClientToServer, algorithms.MacServerToClient],
        };
        Assert.All(negotiated, n => Assert.Equal(name, n));

        // Job 2: the event names the negotiated algorithm and carries the server's key and its fingerprint.
        Assert.NotNull(hostKey);
        Assert.Equal(algorithms.HostKey, hostKey.Algorithm);
        // The negotiated name picks the key file; for example "ecdsa-sha2-nistp384" keeps its last
        // three characters, "384", giving ssh_host_ecdsa384_key.pub.
        string pub = PubFile(algorithms.HostKey);
        // A .pub line is "type base64 comment", so field 1 decoded is the raw key blob that the
        // event should carry.
        Assert.Equal(Convert.FromBase64String(File.ReadAllText(pub).Split(' ')[1]), hostKey.HostKey);
        Assert.Equal(KeygenFingerprint(pub, "sha256"), hostKey.Fingerprint);

        // A service request after key exchange shows that packets travel under the negotiated
        // algorithms; the test only requires that it does not throw.
        await transport.RequestServiceAsync("ssh-userauth", cts.Token);
    }

    /// <summary>
    /// The cases fail for different reasons, but each must name the category that has no usable
    /// match in the exception message.
    /// </summary>
    [Theory]
    [InlineData("kex", "diffie-hellman-group1-sha1", "key exchange")] // the server does not offer it
    [InlineData("kex", "curve25519-sha256", "key exchange")] // the server offers it, the registry lacks it
    [InlineData("mac", "hmac-md5", "MAC")]
    public async Task NoUsableAlgorithmFailsNamingTheCategory(string kind, string name, string category)
    {
        await using var transport = await TestServer.CreateTransportAsync(Offer(kind, name));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // ConnectAsync returns a ValueTask, so AsTask turns it into the Task that ThrowsAsync
        // takes.
        var ex = await Assert.ThrowsAsync<SshConnectionException>(() => transport.ConnectAsync(cts.Token).AsTask());

        Assert.Contains(category, ex.Message);
        Assert.NotEqual(SshTransportState.Connected, transport.State);
    }

    [Fact]
    public async Task RejectedHostKeyAbortsAndSendsNothingMore()
    {
        // The transport is built by hand rather than through CreateTransportAsync, so the counting
        // wrapper sits between the transport and the TCP stream.
        var stream = new CountingStream(await TcpNetworkStream.ConnectAsync(TestServer.Host, TestServer.Port, CancellationToken.None));
        await using var transport = new SshTransport(stream, ProductionAlgorithmRegistry.Instance, TestServer.Settings());
        int writesAtCheck = -1;
        // The handler leaves Accept at its default, which rejects the key, and records how many
        // writes had happened at that moment.
        transport.HostKeyReceived += (_, _) => writesAtCheck = stream.Writes; // Accept stays false
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        var ex = await Assert.ThrowsAsync<SshConnectionException>(() => transport.ConnectAsync(cts.Token).AsTask());

        Assert.Equal(SshDisconnectReason.HostKeyNotVerifiable, ex.Reason);
        // A positive count shows that the handler ran after the client had already written; the
        // equal count on the next line shows that nothing, not even a DISCONNECT, was written
        // after the rejection.
        Assert.True(writesAtCheck > 0);
        Assert.Equal(writesAtCheck, stream.Writes);
        Assert.Equal(SshTransportState.Disconnected, transport.State);
    }

    [Fact]
    public async Task DisconnectAsyncSendsDisconnectAndCloses()
    {
        await using var transport = await TestServer.ConnectAsync();
        SshDisconnectEventArgs? raised = null;
        transport.Disconnected += (_, e) => raised = e;
        // The random suffix makes the note unique, so a log line from an earlier run cannot match.
        string note = "t3 leaves " + Guid.NewGuid().ToString("N");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The receive starts before the disconnect, so the test shows that a waiting receive fails
        // promptly instead of running until the 10-second token fires.
        Task<SshPacket> pending = transport.ReceivePacketAsync(cts.Token).AsTask();

        await transport.DisconnectAsync(SshDisconnectReason.ByApplication, note, cts.Token);

        await Assert.ThrowsAsync<SshConnectionException>(() => pending); // ends, does not wait for the timeout
        Assert.Equal(SshDisconnectReason.ByApplication, raised?.Reason);
        Assert.NotEqual(SshTransportState.Connected, transport.State);
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.SendPacketAsync(new byte[] { 2 }).AsTask());
        // The server decrypted the message: sshd logs "Received disconnect from ...:11: <note>".
        string log = Path.Combine(TestServer.HostKeyDir, "sshd.log");
        bool logged = false;
        // Polls the log up to 50 times, 100 ms apart (about five seconds), because sshd may write
        // the line after the client has already closed; the delay runs after each pass.
        for (int i = 0; i < 50 && !logged; i++, await Task.Delay(100))
        {
            // FileShare.ReadWrite lets the file be opened while sshd still holds it open for
            // writing.
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            // 11 is the SSH disconnect reason code for ByApplication, which sshd prints before the
            // description text.
            logged = (await reader.ReadToEndAsync()).Contains(":11: " + note);
        }

        Assert.True(logged, "sshd did not log the client's DISCONNECT");
    }

    [Fact]
    public async Task ServerDisconnectEndsPendingReceiveAndRaisesDisconnected()
    {
        await using var transport = await TestServer.ConnectAsync();
        var raised = new TaskCompletionSource<SshDisconnectEventArgs>();
        transport.Disconnected += (_, e) => raised.TrySetResult(e);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Task<SshPacket> pending = transport.ReceivePacketAsync(cts.Token).AsTask();

        // sshd answers a request for a service it does not know with its own DISCONNECT.
        await transport.SendPacketAsync(new byte[] { 5 }.Concat(SshBinaryHelpers.EncodeString("no-such-service"u8)).ToArray(), cts.Token);

        var ex = await Assert.ThrowsAsync<SshConnectionException>(() => pending);
        // The event is checked without waiting, so it must already have been raised by the time
        // the pending receive has failed.
        Assert.True(raised.Task.IsCompleted, "Disconnected was not raised");
        Assert.Equal(ex.Reason, (await raised.Task).Reason);
        Assert.NotEqual(SshTransportState.Connected, transport.State);
    }

    /// <summary>
    /// For the RSA file, the parsed key is expected to report rsa-sha2-256, while GetKeyType must
    /// still return the type written in the file's first field.
    /// </summary>
    [Theory]
    [InlineData("ssh_host_ed25519_key.pub", "ssh-ed25519")]
    [InlineData("ssh_host_ecdsa256_key.pub", "ecdsa-sha2-nistp256")]
    [InlineData("ssh_host_ecdsa384_key.pub", "ecdsa-sha2-nistp384")]
    [InlineData("ssh_host_ecdsa521_key.pub", "ecdsa-sha2-nistp521")]
    [InlineData("ssh_host_rsa_key.pub", "rsa-sha2-256")]
    public void HostKeyParserGivesTypeAndFingerprints(string file, string name)
    {
        string pub = Path.Combine(TestServer.HostKeyDir, file);
        string[] fields = File.ReadAllText(pub).Split(' ');
        byte[] blob = Convert.FromBase64String(fields[1]);

        using IHostKeyAlgorithm key = HostKeyParser.ParsePublicKey(blob);

        Assert.Equal(fields[0], HostKeyParser.GetKeyType(blob));
        Assert.Equal(name, key.Name);
        Assert.Equal(KeygenFingerprint(pub, "sha256"), key.GetFingerprint(FingerprintType.Sha256));
        // FingerprintType.Md5 is documented as the bare colon-separated hex; ssh-keygen prefixes it with "MD5:".
        Assert.Equal(KeygenFingerprint(pub, "md5"), "MD5:" + key.GetFingerprint(FingerprintType.Md5));
    }

    /// <summary>
    /// The MAC case also pins the cipher to aes128-ctr, a non-AEAD cipher, so that a separate MAC
    /// is actually negotiated rather than being implied by the cipher.
    /// </summary>
    private static SshTransportSettings Offer(string kind, string name) => kind switch
    {
        "kex" => TestServer.Settings(kex: [name]),
        "hostkey" => TestServer.Settings(hostKeys: [name]),
        "cipher" => TestServer.Settings(ciphers: [name]),
        _ => TestServer.Settings(ciphers: ["aes128-ctr"], macs: [name]),
    };

    private static string PubFile(string hostKeyAlgorithm) => Path.Combine(TestServer.HostKeyDir, hostKeyAlgorithm switch
    {
        "ssh-ed25519" => "ssh_host_ed25519_key.pub",
        "rsa-sha2-256" or "rsa-sha2-512" => "ssh_host_rsa_key.pub",
        _ => $"ssh_host_ecdsa{hostKeyAlgorithm[^3..]}_key.pub",
    });

    /// <summary>The fingerprint as OpenSSH's own ssh-keygen prints it ("bits fingerprint comment (type)").</summary>
    private static string KeygenFingerprint(string pubFile, string hash)
    {
        // ssh-keygen -l -E hash prints "bits fingerprint comment (type)", so field 1 is the
        // fingerprint with its hash prefix, such as "SHA256:" or "MD5:".
        using var keygen = Process.Start(new ProcessStartInfo("ssh-keygen", ["-l", "-E", hash, "-f", pubFile])
        {
            RedirectStandardOutput = true,
        })!;
        string output = keygen.StandardOutput.ReadToEnd();
        // Waits at most 10 seconds for the process to exit and requires a zero exit code before
        // trusting the output.
        Assert.True(keygen.WaitForExit(10_000));
        Assert.Equal(0, keygen.ExitCode);
        return output.Split(' ')[1];
    }

    /// <summary>Passes everything through to the TCP stream and counts the writes.</summary>
    private sealed class CountingStream(ISshNetworkStream inner) : ISshNetworkStream
    {
        /// <summary>
        /// A public field rather than a property, so that Interlocked.Increment can take it by
        /// reference.
        /// </summary>
        public int Writes;

        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) => inner.ReadAsync(buffer, ct);

        public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct)
        {
            Interlocked.Increment(ref Writes);
            return inner.WriteAsync(buffer, ct);
        }

        public ValueTask FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);

        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }
}
