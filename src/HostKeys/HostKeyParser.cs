using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.HostKeys;

/// <summary>
/// Factory for creating host key instances from key data.
/// </summary>
public static class HostKeyParser
{
    /// <summary>
    /// Parse an SSH public key blob and create the appropriate host key instance.
    /// </summary>
    public static IHostKeyAlgorithm ParsePublicKey(ReadOnlySpan<byte> keyBlob)
    {
        var keyType = GetKeyType(keyBlob);

        return ParsePublicKey(keyBlob, keyType);
    }

    /// <summary>
    /// Parse an SSH public key blob and create the appropriate host key instance.
    /// </summary>
    public static IHostKeyAlgorithm ParsePublicKey(ReadOnlySpan<byte> keyBlob, string keyType)
    {
        IHostKeyAlgorithm hostKey;

        switch (keyType)
        {
            case "ssh-rsa":
                hostKey = new RsaSha256HostKey();
                break;
            case "ecdsa-sha2-nistp256":
                hostKey = new EcdsaNistp256HostKey();
                break;
            case "ecdsa-sha2-nistp384":
                hostKey = new EcdsaNistp384HostKey();
                break;
            case "ecdsa-sha2-nistp521":
                hostKey = new EcdsaNistp521HostKey();
                break;
            case "ssh-ed25519":
                hostKey = new Ed25519HostKey();
                break;
            default:
                throw new NotSupportedException($"Unsupported key type: {keyType}");
        }

        // Load the key
        hostKey.LoadPublicKey(keyBlob);
        return hostKey;
    }

    /// <summary>
    /// Create a host key instance by algorithm name.
    /// </summary>
    public static IHostKeyAlgorithm CreateByAlgorithmName(string algorithmName)
    {
        switch (algorithmName)
        {
            case "rsa-sha2-256":
                return new RsaSha256HostKey();
            case "rsa-sha2-512":
                return new RsaSha512HostKey();
            case "ecdsa-sha2-nistp256":
                return new EcdsaNistp256HostKey();
            case "ecdsa-sha2-nistp384":
                return new EcdsaNistp384HostKey();
            case "ecdsa-sha2-nistp521":
                return new EcdsaNistp521HostKey();
            case "ssh-ed25519":
                return new Ed25519HostKey();
            default:
                throw new NotSupportedException($"Unsupported algorithm: {algorithmName}");
        }
    }

    /// <summary>
    /// Get the key type from an SSH public key blob without parsing the entire key.
    /// </summary>
    public static string GetKeyType(ReadOnlySpan<byte> keyBlob)
    {
        var reader = new SshDataReader(keyBlob);
        return reader.ReadString();
    }

    /// <summary>
    /// Check if a key type is supported.
    /// </summary>
    public static bool IsKeyTypeSupported(string keyType)
    {
        return keyType switch
        {
            "ssh-rsa" => true,
            "ecdsa-sha2-nistp256" => true,
            "ecdsa-sha2-nistp384" => true,
            "ecdsa-sha2-nistp521" => true,
            "ssh-ed25519" => true,
            _ => false
        };
    }

    /// <summary>
    /// Get the appropriate signature algorithm for a key type.
    /// </summary>
    public static string[] GetSignatureAlgorithms(string keyType)
    {
        return keyType switch
        {
            "ssh-rsa" => new[] { "rsa-sha2-512", "rsa-sha2-256" },
            "ecdsa-sha2-nistp256" => new[] { "ecdsa-sha2-nistp256" },
            "ecdsa-sha2-nistp384" => new[] { "ecdsa-sha2-nistp384" },
            "ecdsa-sha2-nistp521" => new[] { "ecdsa-sha2-nistp521" },
            "ssh-ed25519" => new[] { "ssh-ed25519" },
            _ => Array.Empty<string>()
        };
    }
}
