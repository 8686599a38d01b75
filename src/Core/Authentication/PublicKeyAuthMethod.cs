using System.Text;
using ZaltaBex.Authentication;
using ZaltaBex.Common;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// Public key authentication method implementation (RFC 4252 §7).
/// </summary>
public sealed class PublicKeyAuthMethod : IAuthenticationMethod
{
    private readonly PrivateKeyCredential _credential;
    private readonly bool _queryFirst;

    /// <summary>
    /// Gets the name of the authentication method.
    /// </summary>
    public string MethodName => "publickey";

    /// <summary>
    /// Initializes a new instance of the <see cref="PublicKeyAuthMethod"/> class.
    /// </summary>
    /// <param name="credential">The credential holding the private key.</param>
    /// <param name="queryFirst">
    /// Whether to first ask the server if it accepts the key (a request without signature, answered by
    /// SSH_MSG_USERAUTH_PK_OK) and sign only then.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown when credential is null.</exception>
    public PublicKeyAuthMethod(PrivateKeyCredential credential, bool queryFirst)
    {
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        _queryFirst = queryFirst;
    }

    /// <summary>
    /// Authenticates with the credential's key: optionally queries the server, then sends the signed request.
    /// </summary>
    /// <param name="transport">The SSH transport to use (its session id is signed).</param>
    /// <param name="username">The username to authenticate.</param>
    /// <param name="serviceName">The service to request after authentication.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The authentication result (an unknown key gives a failure, not an exception).</returns>
    /// <exception cref="ArgumentNullException">Thrown when transport is null.</exception>
    /// <exception cref="ArgumentException">Thrown when username or serviceName is null or empty.</exception>
    /// <exception cref="SshException">Thrown when the transport has no session id or the server answers out of protocol.</exception>
    public async ValueTask<AuthMethodResult> AuthenticateAsync(ISshTransport transport, string username, string serviceName, CancellationToken ct)
    {
        UserAuthReply.CheckArguments(transport, username, serviceName);

        var key = _credential.PrivateKey;
        var publicKeyBlob = key.GetPublicKeyBlob();

        if (_queryFirst)
        {
            await transport.SendPacketAsync(BuildRequest(username, serviceName, key.Algorithm, publicKeyBlob, false), ct).ConfigureAwait(false);

            var answer = await UserAuthReply.ReceiveAsync(transport, ct).ConfigureAwait(false);
            if (answer.MessageType != SshConstants.SSH_MSG_USERAUTH_PK_OK)
                return UserAuthReply.ToResult(answer, MethodName);
        }

        var sessionId = transport.SessionId
            ?? throw new SshException("Public key authentication needs the session id of a completed key exchange");

        // The signature covers string(session id) followed by the request up to the signature
        var request = BuildRequest(username, serviceName, key.Algorithm, publicKeyBlob, true);
        var signedData = new byte[4 + sessionId.Length + request.Length];
        var signedWriter = new SshDataWriter(signedData);
        signedWriter.WriteString(sessionId);
        signedWriter.WriteRaw(request);
        var signature = key.Sign(signedData);

        var packet = new byte[request.Length + 4 + signature.Length];
        var writer = new SshDataWriter(packet);
        writer.WriteRaw(request);
        writer.WriteString(signature);

        await transport.SendPacketAsync(packet, ct).ConfigureAwait(false);

        var response = await UserAuthReply.ReceiveAsync(transport, ct).ConfigureAwait(false);
        return UserAuthReply.ToResult(response, MethodName);
    }

    private static byte[] BuildRequest(string username, string serviceName, string algorithm, byte[] publicKeyBlob, bool hasSignature)
    {
        // SSH_MSG_USERAUTH_REQUEST: user, service, "publickey", has-signature flag, algorithm, key blob
        var request = new byte[1 + 4 + Encoding.UTF8.GetByteCount(username) + 4 + Encoding.UTF8.GetByteCount(serviceName)
            + 4 + "publickey".Length + 1 + 4 + algorithm.Length + 4 + publicKeyBlob.Length];
        var writer = new SshDataWriter(request);
        writer.WriteByte(SshConstants.SSH_MSG_USERAUTH_REQUEST);
        writer.WriteString(username);
        writer.WriteString(serviceName);
        writer.WriteString("publickey");
        writer.WriteBoolean(hasSignature);
        writer.WriteString(algorithm);
        writer.WriteString(publicKeyBlob);
        return request;
    }
}
