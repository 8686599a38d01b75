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
}
