using ZaltaBex.Transport;

namespace ZaltaBex.Authentication;

/// <summary>
/// One SSH user authentication method (RFC 4252).
/// </summary>
public interface IAuthenticationMethod
{
    /// <summary>
    /// Gets the method name sent in SSH_MSG_USERAUTH_REQUEST (e.g. "password").
    /// </summary>
    string MethodName { get; }

    /// <summary>
    /// Runs the method on a transport whose "ssh-userauth" service has been accepted.
    /// </summary>
    /// <param name="transport">The SSH transport.</param>
    /// <param name="username">The user name to authenticate as.</param>
    /// <param name="serviceName">The service to start after authentication.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of this method.</returns>
    ValueTask<AuthMethodResult> AuthenticateAsync(ISshTransport transport, string username, string serviceName, CancellationToken ct);
}
