using System.Security.Cryptography;

namespace ZaltaBex.HostKeys;

/// <summary>
/// ECDSA host key on NIST P-384 with SHA-384. Algorithm name: ecdsa-sha2-nistp384
/// </summary>
public sealed class EcdsaNistp384HostKey : EcdsaHostKey
{
    /// <summary>Creates the key; <see cref="EcdsaHostKey.LoadPublicKey"/> gives it its value.</summary>
    public EcdsaNistp384HostKey()
        : base("nistp384", ECCurve.NamedCurves.nistP384, 48, HashAlgorithmName.SHA384)
    {
    }
}
