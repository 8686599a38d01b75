namespace ZaltaBex.Cryptography;

/// <summary>
/// Hash used for a host key fingerprint.
/// </summary>
public enum FingerprintType
{
    /// <summary>SHA-256, printed as "SHA256:" + unpadded base64.</summary>
    Sha256,
    /// <summary>Same as <see cref="Sha256"/>.</summary>
    SHA256 = Sha256,
    /// <summary>MD5, printed as colon-separated hex.</summary>
    Md5,
}
