namespace ZaltaBex.Authentication;

/// <summary>
/// Base class of the private keys used for public key authentication.
/// </summary>
public abstract class SshPrivateKey : IDisposable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SshPrivateKey"/> class.
    /// </summary>
    protected SshPrivateKey()
    {
    }

    /// <summary>
    /// Gets the SSH public key algorithm name (e.g. "ssh-ed25519", "ecdsa-sha2-nistp256").
    /// </summary>
    public abstract string Algorithm { get; }

    /// <summary>
    /// Gets the public key blob in SSH wire format (string algorithm || key data).
    /// </summary>
    /// <returns>The public key blob.</returns>
    public abstract byte[] GetPublicKeyBlob();

    /// <summary>
    /// Signs data and returns the SSH signature blob (string algorithm || string signature).
    /// </summary>
    /// <param name="data">The data to sign.</param>
    /// <param name="signatureAlgorithm">The signature algorithm name, or null for the key's own algorithm.</param>
    /// <returns>The signature blob.</returns>
    public abstract byte[] Sign(ReadOnlySpan<byte> data, string? signatureAlgorithm = null);

    /// <summary>
    /// Clears the key material.
    /// </summary>
    public abstract void Dispose();
}
