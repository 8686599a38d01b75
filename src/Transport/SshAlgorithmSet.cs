namespace ZaltaBex.Transport;

/// <summary>
/// The algorithms negotiated for one key exchange (RFC 4253 §7.1).
/// </summary>
public sealed class SshAlgorithmSet
{
    /// <summary>Key exchange method.</summary>
    public string KeyExchange { get; init; } = "";

    /// <summary>Server host key algorithm.</summary>
    public string HostKey { get; init; } = "";

    /// <summary>Cipher, client to server.</summary>
    public string EncryptionClientToServer { get; init; } = "";

    /// <summary>Cipher, server to client.</summary>
    public string EncryptionServerToClient { get; init; } = "";

    /// <summary>MAC, client to server ("" with an AEAD cipher).</summary>
    public string MacClientToServer { get; init; } = "";

    /// <summary>MAC, server to client ("" with an AEAD cipher).</summary>
    public string MacServerToClient { get; init; } = "";

    /// <summary>Compression, client to server.</summary>
    public string CompressionClientToServer { get; init; } = "";

    /// <summary>Compression, server to client.</summary>
    public string CompressionServerToClient { get; init; } = "";
}
