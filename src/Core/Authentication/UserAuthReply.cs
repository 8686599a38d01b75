using ZaltaBex.Authentication;
using ZaltaBex.Common;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// Reads the server's answer to an SSH_MSG_USERAUTH_REQUEST (RFC 4252 §5.1, §5.4).
/// </summary>
internal static class UserAuthReply
{
    /// <summary>
    /// Checks the arguments every authentication method takes.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when transport is null.</exception>
    /// <exception cref="ArgumentException">Thrown when username or serviceName is null or empty.</exception>
    public static void CheckArguments(ISshTransport transport, string username, string serviceName)
    {
        if (transport == null)
            throw new ArgumentNullException(nameof(transport));
        if (string.IsNullOrEmpty(username))
            throw new ArgumentException("Username cannot be null or empty", nameof(username));
        if (string.IsNullOrEmpty(serviceName))
            throw new ArgumentException("Service name cannot be null or empty", nameof(serviceName));
    }

    /// <summary>
    /// Receives the next authentication answer, skipping SSH_MSG_USERAUTH_BANNER messages.
    /// </summary>
    /// <param name="transport">The SSH transport.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The first packet that is not a banner.</returns>
    public static async ValueTask<SshPacket> ReceiveAsync(ISshTransport transport, CancellationToken ct)
    {
        while (true)
        {
            var packet = await transport.ReceivePacketAsync(ct).ConfigureAwait(false);
            if (packet.MessageType != SshConstants.SSH_MSG_USERAUTH_BANNER)
                return packet;
        }
    }

    /// <summary>
    /// Turns SSH_MSG_USERAUTH_SUCCESS or SSH_MSG_USERAUTH_FAILURE into a method result.
    /// </summary>
    /// <param name="packet">The answer packet.</param>
    /// <param name="methodName">The method name, for the error message.</param>
    /// <returns>The method result.</returns>
    /// <exception cref="SshException">Thrown for any other message.</exception>
    public static AuthMethodResult ToResult(SshPacket packet, string methodName)
    {
        switch (packet.MessageType)
        {
            case SshConstants.SSH_MSG_USERAUTH_SUCCESS:
                return AuthMethodResult.Succeeded;

            case SshConstants.SSH_MSG_USERAUTH_FAILURE:
                var reader = new SshDataReader(packet.PayloadWithoutType.Span);
                var methods = reader.ReadNameList();
                if (reader.ReadBoolean())
                    return new AuthMethodResult { Result = AuthResult.Partial, ContinueMethods = methods };
                return AuthMethodResult.Failed(methods);

            default:
                throw new SshException($"Unexpected message type during {methodName} authentication: {packet.MessageType}");
        }
    }
}
