using ZaltaBex.Ciphers;
using ZaltaBex.Common;
using ZaltaBex.HostKeys;
using ZaltaBex.KeyExchange;
using ZaltaBex.Macs;

namespace ZaltaBex.Cryptography;

/// <summary>
/// The registry of every algorithm the library implements. Compression: "none" only.
/// Unknown names make the Get*/Create* methods throw <see cref="SshConnectionException"/> (KeyExchangeFailed).
/// </summary>
public sealed class ProductionAlgorithmRegistry : ISshAlgorithmRegistry
{
    /// <summary>
    /// Factories take the key and IV as spans, so the caller's bytes go straight to the
    /// constructor, and each call builds a new instance.
    /// </summary>
    private delegate ICipherAlgorithm CipherFactory(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv);
    private delegate IMacAlgorithm MacFactory(ReadOnlySpan<byte> key);

    /// <summary>
    /// CreateKeyExchange invokes the stored lambda on every call, so each exchange gets its own
    /// instance and its own ephemeral key.
    /// </summary>
    private static readonly Dictionary<string, Func<IKeyExchangeAlgorithm>> KeyExchanges = new()
    {
        ["ecdh-sha2-nistp256"] = () => new EcdhSha2Nistp256(),
        ["ecdh-sha2-nistp384"] = () => new EcdhSha2Nistp384(),
        ["diffie-hellman-group16-sha512"] = () => new DiffieHellmanGroup16Sha512(),
        ["diffie-hellman-group14-sha256"] = () => new DiffieHellmanGroup14Sha256(),
    };

    /// <summary>
    /// This set holds names only: CreateHostKey checks membership here and leaves construction to
    /// HostKeyParser, so a name the parser knows but this set lacks is still refused.
    /// </summary>
    private static readonly HashSet<string> HostKeys =
        ["ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-512", "rsa-sha2-256", "ssh-ed25519"];

    /// <summary>
    /// Each entry pairs a CipherInfo with its factory. The three AEAD entries discard the iv
    /// argument, while the CTR entries pass it to the constructor. For example, the Aes128CtrCipher
    /// entry lists a 16-byte key and a 16-byte IV.
    /// </summary>
    private static readonly Dictionary<string, (CipherInfo Info, CipherFactory Create)> Ciphers = new()
    {
        [ChaCha20Poly1305Cipher.AlgorithmName] = (new(true, 64, 0), (k, _) => new ChaCha20Poly1305Cipher(k)),
        [Aes256GcmCipher.AlgorithmName] = (new(true, 32, 12), (k, _) => new Aes256GcmCipher(k)),
        [Aes128GcmCipher.AlgorithmName] = (new(true, 16, 12), (k, _) => new Aes128GcmCipher(k)),
        [Aes256CtrCipher.AlgorithmName] = (new(false, 32, 16), (k, iv) => new Aes256CtrCipher(k, iv)),
        [Aes192CtrCipher.AlgorithmName] = (new(false, 24, 16), (k, iv) => new Aes192CtrCipher(k, iv)),
        [Aes128CtrCipher.AlgorithmName] = (new(false, 16, 16), (k, iv) => new Aes128CtrCipher(k, iv)),
    };

    /// <summary>
    /// The etm entries share key and digest sizes with their plain counterparts; they differ only
    /// in the isEtm flag given to the constructor.
    /// </summary>
    private static readonly Dictionary<string, (MacInfo Info, MacFactory Create)> Macs = new()
    {
        ["hmac-sha2-256"] = (new(32, 32), k => new HmacSha256(k)),
        ["hmac-sha2-512"] = (new(64, 64), k => new HmacSha512(k)),
        ["hmac-sha2-256-etm@openssh.com"] = (new(32, 32), k => new HmacSha256(k, isEtm: true)),
        ["hmac-sha2-512-etm@openssh.com"] = (new(64, 64), k => new HmacSha512(k, isEtm: true)),
    };

    /// <summary>The shared instance.</summary>
    public static ProductionAlgorithmRegistry Instance { get; } = new();

    /// <inheritdoc/>
    public bool IsKeyExchangeSupported(string name) => KeyExchanges.ContainsKey(name);

    /// <inheritdoc/>
    public bool IsHostKeySupported(string name) => HostKeys.Contains(name);

    /// <inheritdoc/>
    public bool IsCipherSupported(string name) => Ciphers.ContainsKey(name);

    /// <inheritdoc/>
    public bool IsMacSupported(string name) => Macs.ContainsKey(name);

    /// <inheritdoc/>
    public bool IsCompressionSupported(string name) => name == "none";

    /// <inheritdoc/>
    public CipherInfo GetCipherInfo(string name) => Lookup(Ciphers, name, "cipher").Info;

    /// <inheritdoc/>
    public MacInfo GetMacInfo(string name) => Lookup(Macs, name, "MAC").Info;

    /// <inheritdoc/>
    public IKeyExchangeAlgorithm CreateKeyExchange(string name) => Lookup(KeyExchanges, name, "key exchange")();

    /// <inheritdoc/>
    public IHostKeyAlgorithm CreateHostKey(string name) =>
        IsHostKeySupported(name) ? HostKeyParser.CreateByAlgorithmName(name) : throw Unsupported("host key", name);

    /// <inheritdoc/>
    public ICipherAlgorithm CreateCipher(string name, ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv) =>
        Lookup(Ciphers, name, "cipher").Create(key, iv);

    /// <inheritdoc/>
    public IMacAlgorithm CreateMac(string name, ReadOnlySpan<byte> key) => Lookup(Macs, name, "MAC").Create(key);

    private static T Lookup<T>(Dictionary<string, T> table, string name, string kind) =>
        table.TryGetValue(name, out var value) ? value : throw Unsupported(kind, name);

    /// <summary>
    /// Returns the exception rather than throwing it, so callers can use it in throw expressions.
    /// KeyExchangeFailed is the reason for every kind, ciphers and MACs included.
    /// </summary>
    private static SshConnectionException Unsupported(string kind, string name) =>
        new($"Unsupported {kind} algorithm: {name}", SshDisconnectReason.KeyExchangeFailed);
}
