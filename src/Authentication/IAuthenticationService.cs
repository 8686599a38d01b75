using ZaltaBex.Transport;

namespace ZaltaBex.Authentication;

/// <summary>
/// Authenticates the client on a connected transport.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Authenticates with the method that fits the credential.
    /// </summary>
    /// <param name="transport">The connected SSH transport.</param>
    /// <param name="credential">The credential to authenticate with.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The authentication result.</returns>
    ValueTask<AuthResult> AuthenticateAsync(ISshTransport transport, SshCredential credential, CancellationToken ct = default);

    /// <summary>
    /// Tries several methods in order until one succeeds or the server allows no more.
    /// </summary>
    /// <param name="transport">The connected SSH transport.</param>
    /// <param name="username">The user name to authenticate as.</param>
    /// <param name="methods">The methods to try, in order.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The authentication result.</returns>
    ValueTask<AuthResult> AuthenticateMultipleAsync(ISshTransport transport, string username, IEnumerable<IAuthenticationMethod> methods, CancellationToken ct = default);
}
