using System.Text;
using ZaltaBex.Authentication;
using ZaltaBex.Common;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// Password authentication method implementation (RFC 4252 §8).
/// </summary>
public sealed class PasswordAuthMethod : IAuthenticationMethod
{
    private readonly PasswordCredential _credential;

    /// <summary>
    /// Gets the name of the authentication method.
    /// </summary>
    public string MethodName => "password";

    /// <summary>
    /// Initializes a new instance of the <see cref="PasswordAuthMethod"/> class.
    /// </summary>
    /// <param name="credential">The password credential.</param>
    /// <exception cref="ArgumentNullException">Thrown when credential is null.</exception>
    public PasswordAuthMethod(PasswordCredential credential)
    {
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
    }

    /// <summary>
    /// Sends the password and reads the server's answer.
    /// </summary>
    /// <param name="transport">The SSH transport to use.</param>
    /// <param name="username">The username to authenticate.</param>
    /// <param name="serviceName">The service to request after authentication.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The authentication result (a wrong password gives a failure, not an exception).</returns>
    /// <exception cref="ArgumentNullException">Thrown when transport is null.</exception>
    /// <exception cref="ArgumentException">Thrown when username or serviceName is null or empty.</exception>
    public async ValueTask<AuthMethodResult> AuthenticateAsync(ISshTransport transport, string username, string serviceName, CancellationToken ct)
    {
        UserAuthReply.CheckArguments(transport, username, serviceName);

        // SSH_MSG_USERAUTH_REQUEST: user, service, "password", FALSE, password
        var request = new byte[1 + 4 + Encoding.UTF8.GetByteCount(username) + 4 + Encoding.UTF8.GetByteCount(serviceName)
            + 4 + MethodName.Length + 1 + 4 + Encoding.UTF8.GetByteCount(_credential.Password)];
        var writer = new SshDataWriter(request);
        writer.WriteByte(SshConstants.SSH_MSG_USERAUTH_REQUEST);
        writer.WriteString(username);
        writer.WriteString(serviceName);
        writer.WriteString(MethodName);
        writer.WriteBoolean(false); // not a password change
        writer.WriteString(_credential.Password);

        await transport.SendPacketAsync(request, ct).ConfigureAwait(false);

        var response = await UserAuthReply.ReceiveAsync(transport, ct).ConfigureAwait(false);
        return UserAuthReply.ToResult(response, MethodName);
    }
}
