using System.Security.Cryptography;

namespace ZaltaBex.Macs;

/// <summary>hmac-sha2-256 (RFC 6668): MAC over the plaintext packet.</summary>
internal sealed class HmacSha256Mac : HmacMac
{
    /// <summary>Creates the MAC with its key.</summary>
    public HmacSha256Mac(ReadOnlySpan<byte> key)
        : base(HashAlgorithmName.SHA256, key, "hmac-sha2-256", 32, isEtm: false)
    {
    }
}

/// <summary>hmac-sha2-256-etm@openssh.com: encrypt-then-MAC variant of hmac-sha2-256.</summary>
internal sealed class HmacSha256EtmMac : HmacMac
{
    /// <summary>Creates the MAC with its key.</summary>
    public HmacSha256EtmMac(ReadOnlySpan<byte> key)
        : base(HashAlgorithmName.SHA256, key, "hmac-sha2-256-etm@openssh.com", 32, isEtm: true)
    {
    }
}
