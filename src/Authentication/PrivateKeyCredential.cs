namespace ZaltaBex.Authentication;

/// <summary>
/// Credential for the "publickey" authentication method (RFC 4252 §7).
/// </summary>
public sealed class PrivateKeyCredential : SshCredential
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PrivateKeyCredential"/> class.
    /// </summary>
    /// <param name="username">The user name to authenticate as.</param>
    /// <param name="privateKey">The private key that signs the authentication request.</param>
    /// <exception cref="ArgumentNullException">Thrown when privateKey is null.</exception>
    public PrivateKeyCredential(string username, SshPrivateKey privateKey)
        : base(username)
    {
        PrivateKey = privateKey ?? throw new ArgumentNullException(nameof(privateKey));
    }

    /// <summary>
    /// Gets the private key that signs the authentication request.
    /// </summary>
    public SshPrivateKey PrivateKey { get; }
}
