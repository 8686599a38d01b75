namespace ZaltaBex.Authentication;

/// <summary>
/// Credential for the "password" authentication method (RFC 4252 §8).
/// </summary>
public sealed class PasswordCredential : SshCredential
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PasswordCredential"/> class.
    /// </summary>
    /// <param name="username">The user name to authenticate as.</param>
    /// <param name="password">The user's password.</param>
    /// <exception cref="ArgumentNullException">Thrown when password is null.</exception>
    public PasswordCredential(string username, string password)
        : base(username)
    {
        Password = password ?? throw new ArgumentNullException(nameof(password));
    }

    /// <summary>
    /// Gets the user's password.
    /// </summary>
    public string Password { get; }
}
