using System.Security.Cryptography;

namespace ZaltaBex.Macs;

/// <summary>hmac-sha2-512 (RFC 6668): MAC over the plaintext packet.</summary>
internal sealed class HmacSha512Mac : HmacMac
{
    /// <summary>Creates the MAC with its key.</summary>
    public HmacSha512Mac(ReadOnlySpan<byte> key)
        : base(HashAlgorithmName.SHA512, key, "hmac-sha2-512", 64, isEtm: false)
    {
    }
}

/// <summary>hmac-sha2-512-etm@openssh.com: encrypt-then-MAC variant of hmac-sha2-512.</summary>
internal sealed class HmacSha512EtmMac : HmacMac
{
    /// <summary>Creates the MAC with its key.</summary>
    public HmacSha512EtmMac(ReadOnlySpan<byte> key)
        : base(HashAlgorithmName.SHA512, key, "hmac-sha2-512-etm@openssh.com", 64, isEtm: true)
    {
    }
}
