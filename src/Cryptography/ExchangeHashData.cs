namespace ZaltaBex.Cryptography;

/// <summary>
/// The values hashed into the exchange hash H (RFC 4253 §8, RFC 5656 §4).
/// </summary>
public sealed class ExchangeHashData
{
    /// <summary>V_C: client identification string, without CR LF.</summary>
    public byte[] ClientVersion { get; init; } = [];

    /// <summary>V_S: server identification string, without CR LF.</summary>
    public byte[] ServerVersion { get; init; } = [];

    /// <summary>I_C: payload of the client's SSH_MSG_KEXINIT.</summary>
    public byte[] ClientKexInit { get; init; } = [];

    /// <summary>I_S: payload of the server's SSH_MSG_KEXINIT.</summary>
    public byte[] ServerKexInit { get; init; } = [];

    /// <summary>K_S: the server's public host key blob.</summary>
    public byte[] HostKey { get; init; } = [];

    /// <summary>e or Q_C: the client's exchange value.</summary>
    public byte[] ClientExchangeValue { get; init; } = [];

    /// <summary>f or Q_S: the server's exchange value.</summary>
    public byte[] ServerExchangeValue { get; init; } = [];

    /// <summary>K: the shared secret, mpint-encoded.</summary>
    public byte[] SharedSecret { get; init; } = [];
}
