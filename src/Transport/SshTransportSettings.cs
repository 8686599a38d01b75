namespace ZaltaBex.Transport;

/// <summary>
/// Settings of the SSH transport: identification and the algorithm lists offered in KEXINIT, in order of preference.
/// </summary>
public sealed class SshTransportSettings
{
    /// <summary>Software version sent after "SSH-2.0-" in the identification string.</summary>
    public string ClientVersion { get; init; } = "ZaltaBex_1.0";

    /// <summary>Time allowed for connecting (applied by the caller).</summary>
    public TimeSpan ConnectionTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Key exchange methods.</summary>
    public IReadOnlyList<string> KeyExchangeAlgorithms { get; init; } = Array.Empty<string>();

    /// <summary>Server host key algorithms.</summary>
    public IReadOnlyList<string> HostKeyAlgorithms { get; init; } = Array.Empty<string>();

    /// <summary>Ciphers, client to server.</summary>
    public IReadOnlyList<string> EncryptionAlgorithmsClientToServer { get; init; } = Array.Empty<string>();

    /// <summary>Ciphers, server to client.</summary>
    public IReadOnlyList<string> EncryptionAlgorithmsServerToClient { get; init; } = Array.Empty<string>();

    /// <summary>MACs, client to server.</summary>
    public IReadOnlyList<string> MacAlgorithmsClientToServer { get; init; } = Array.Empty<string>();

    /// <summary>MACs, server to client.</summary>
    public IReadOnlyList<string> MacAlgorithmsServerToClient { get; init; } = Array.Empty<string>();

    /// <summary>Compression methods, client to server.</summary>
    public IReadOnlyList<string> CompressionAlgorithmsClientToServer { get; init; } = new[] { "none" };

    /// <summary>Compression methods, server to client.</summary>
    public IReadOnlyList<string> CompressionAlgorithmsServerToClient { get; init; } = new[] { "none" };

    /// <summary>The first_kex_packet_follows flag of KEXINIT; the client never guesses, so it stays false.</summary>
    public bool FirstKexPacketFollows { get; }
}
