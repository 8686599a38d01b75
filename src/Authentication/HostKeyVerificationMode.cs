namespace ZaltaBex.Authentication;

/// <summary>
/// How the client decides whether to trust the server's host key.
/// </summary>
public enum HostKeyVerificationMode
{
    /// <summary>Accept every host key without checking.</summary>
    None,

    /// <summary>Accept the host key (trust on first use).</summary>
    AutoAdd,

    /// <summary>Accept no unverified host key: with no known-hosts store the connection is refused.</summary>
    Strict,

    /// <summary>Ask <c>SshClientSettings.HostKeyCallback</c>.</summary>
    Callback
}
