namespace ZaltaBex.Cryptography;

/// <summary>
/// Knows which SSH algorithms are implemented and creates their instances.
/// </summary>
public interface ISshAlgorithmRegistry
{
    /// <summary>True when the key exchange method is implemented.</summary>
    bool IsKeyExchangeSupported(string name);

    /// <summary>True when the host key algorithm is implemented.</summary>
    bool IsHostKeySupported(string name);

    /// <summary>True when the cipher is implemented.</summary>
    bool IsCipherSupported(string name);

    /// <summary>True when the MAC is implemented.</summary>
    bool IsMacSupported(string name);

    /// <summary>True when the compression method is implemented.</summary>
    bool IsCompressionSupported(string name);

    /// <summary>Key and IV sizes of a cipher.</summary>
    CipherInfo GetCipherInfo(string name);

    /// <summary>Key and digest sizes of a MAC.</summary>
    MacInfo GetMacInfo(string name);

    /// <summary>Creates a key exchange instance.</summary>
    IKeyExchangeAlgorithm CreateKeyExchange(string name);

    /// <summary>Creates a host key instance (load the server's key blob into it).</summary>
    IHostKeyAlgorithm CreateHostKey(string name);

    /// <summary>Creates a cipher with its key and initial IV (AEAD GCM ciphers ignore <paramref name="iv"/>: their IV is set on the packet encoder/decoder).</summary>
    ICipherAlgorithm CreateCipher(string name, ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv);

    /// <summary>Creates a MAC with its key.</summary>
    IMacAlgorithm CreateMac(string name, ReadOnlySpan<byte> key);
}
