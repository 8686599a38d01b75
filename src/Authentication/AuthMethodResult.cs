namespace ZaltaBex.Authentication;

/// <summary>
/// Result of one authentication method.
/// </summary>
public sealed class AuthMethodResult
{
    /// <summary>
    /// Gets a successful result.
    /// </summary>
    public static AuthMethodResult Succeeded { get; } = new() { Result = AuthResult.Success };

    /// <summary>
    /// Gets the outcome of the method.
    /// </summary>
    public AuthResult Result { get; init; }

    /// <summary>
    /// Gets the methods the server allows to continue with (from SSH_MSG_USERAUTH_FAILURE).
    /// </summary>
    public IReadOnlyList<string> ContinueMethods { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    /// <param name="continueMethods">The methods the server allows to continue with.</param>
    /// <returns>The failed result.</returns>
    public static AuthMethodResult Failed(IReadOnlyList<string> continueMethods) =>
        new() { Result = AuthResult.Failure, ContinueMethods = continueMethods };
}
