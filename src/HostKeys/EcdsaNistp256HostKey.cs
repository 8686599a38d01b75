using System.Security.Cryptography;

namespace ZaltaBex.HostKeys;

/// <summary>
/// ECDSA host key on NIST P-256 with SHA-256. Algorithm name: ecdsa-sha2-nistp256
/// </summary>
public sealed class EcdsaNistp256HostKey : EcdsaHostKey
{
    /// <summary>Creates the key; <see cref="EcdsaHostKey.LoadPublicKey"/> gives it its value.</summary>
    public EcdsaNistp256HostKey()
        : base("nistp256", ECCurve.NamedCurves.nistP256, 32, HashAlgorithmName.SHA256)
    {
    }
}
