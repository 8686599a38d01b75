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
    protected SshCredential(string username)
    {
        Username = username;
    }

    /// <summary>
    /// Gets the user name to authenticate as.
    /// </summary>
    public string Username { get; }
}
