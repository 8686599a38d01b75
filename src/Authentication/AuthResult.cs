namespace ZaltaBex.Authentication;

/// <summary>
/// Outcome of user authentication.
/// </summary>
public enum AuthResult
{
    /// <summary>The server accepted the authentication (SSH_MSG_USERAUTH_SUCCESS).</summary>
    Success,

    /// <summary>The server rejected the authentication.</summary>
    Failure,

    /// <summary>The method succeeded but the server requires further methods (partial success).</summary>
    Partial
}
