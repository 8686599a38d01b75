using System.Security.Cryptography;

namespace ZaltaBex.Macs;

/// <summary>hmac-sha2-512 (RFC 6668): MAC over the plaintext packet.</summary>
internal sealed class HmacSha512Mac(ReadOnlySpan<byte> key)
    : HmacMac(HashAlgorithmName.SHA512, key, "hmac-sha2-512", 64, isEtm: false);

/// <summary>hmac-sha2-512-etm@openssh.com: encrypt-then-MAC variant of hmac-sha2-512.</summary>
internal sealed class HmacSha512EtmMac(ReadOnlySpan<byte> key)
    : HmacMac(HashAlgorithmName.SHA512, key, "hmac-sha2-512-etm@openssh.com", 64, isEtm: true);
