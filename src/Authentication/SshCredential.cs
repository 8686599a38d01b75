namespace ZaltaBex.Authentication;

/// <summary>
/// Base class of the credentials a client authenticates with (RFC 4252).
/// </summary>
public abstract class SshCredential
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SshCredential"/> class.
    /// </summary>
    /// <param name="username">The user name to authenticate as.</param>
    /// <exception cref="ArgumentException">Thrown when username is null or empty.</exception>
    protected SshCredential(string username)
    {
        ArgumentException.ThrowIfNullOrEmpty(username);
        Username = username;
    }

    /// <summary>
    /// Gets the user name to authenticate as.
    /// </summary>
    public string Username { get; }
}
