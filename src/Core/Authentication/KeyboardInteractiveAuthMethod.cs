using System;
using System.Threading;
using System.Threading.Tasks;
using ZaltaBex.Authentication;
using ZaltaBex.Common;
using ZaltaBex.Primitives;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// Keyboard-Interactive authentication method implementation (RFC 4256).
/// Implements the SSH keyboard-interactive authentication method with prompt/response handling.
/// </summary>
public sealed class KeyboardInteractiveAuthMethod : IAuthenticationMethod
{
    private readonly KeyboardInteractiveCredential _credential;

    /// <summary>
    /// Gets the name of the authentication method.
    /// </summary>
    public string MethodName => "keyboard-interactive";

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyboardInteractiveAuthMethod"/> class.
    /// </summary>
    /// <param name="credential">The keyboard-interactive credential containing the prompt handler.</param>
    /// <exception cref="ArgumentNullException">Thrown when credential is null.</exception>
    public KeyboardInteractiveAuthMethod(KeyboardInteractiveCredential credential)
    {
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
    }

    /// <summary>
    /// Performs authentication over the specified transport.
    /// Handles the complete keyboard-interactive authentication flow including INFO_REQUEST/RESPONSE.
    /// </summary>
    /// <param name="transport">The SSH transport to use.</param>
    /// <param name="username">The username to authenticate.</param>
    /// <param name="serviceName">The service to request after authentication.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task representing the authentication result.</returns>
    /// <exception cref="ArgumentNullException">Thrown when transport is null.</exception>
    /// <exception cref="ArgumentException">Thrown when username or serviceName is null or empty.</exception>
    public async ValueTask<AuthMethodResult> AuthenticateAsync(ISshTransport transport, string username, string serviceName, CancellationToken ct)
    {
        UserAuthReply.CheckArguments(transport, username, serviceName);

        // Send SSH_MSG_USERAUTH_REQUEST with method-name "keyboard-interactive"
        var request = new byte[5 + System.Text.Encoding.UTF8.GetByteCount(username) + 4 + serviceName.Length + 4 + 20 + 4 + 4]; // message type + strings + lengths
        var writer = new SshDataWriter(request);
        writer.WriteByte(SshConstants.SSH_MSG_USERAUTH_REQUEST);
        writer.WriteString(username);
        writer.WriteString(serviceName);
        writer.WriteString("keyboard-interactive");
        writer.WriteString(""); // language tag (empty = no preference)
        writer.WriteString(""); // submethods (empty = server decides)

        await transport.SendPacketAsync(request[..writer.BytesWritten], ct).ConfigureAwait(false);

        // Handle the interactive authentication loop
        return await HandleInteractiveLoopAsync(transport, ct).ConfigureAwait(false);
    }

    private async ValueTask<AuthMethodResult> HandleInteractiveLoopAsync(ISshTransport transport, CancellationToken ct)
    {
        while (true)
        {
            var response = await transport.ReceivePacketAsync(ct).ConfigureAwait(false);

            switch (response.MessageType)
            {
                case SshConstants.SSH_MSG_USERAUTH_SUCCESS:
                    return AuthMethodResult.Succeeded;

                case SshConstants.SSH_MSG_USERAUTH_FAILURE:
                    return HandleFailure(response);

                case SshConstants.SSH_MSG_USERAUTH_INFO_REQUEST:
                    await HandleInfoRequestAsync(transport, response, ct).ConfigureAwait(false);
                    break;

                case SshConstants.SSH_MSG_USERAUTH_BANNER:
                    // Banners are ignored
                    break;

                default:
                    throw new SshException($"Unexpected message type during keyboard-interactive authentication: {response.MessageType}");
            }
        }
    }

    private async ValueTask HandleInfoRequestAsync(ISshTransport transport, SshPacket request, CancellationToken ct)
    {
        var reader = new SshDataReader(request.PayloadWithoutType.Span);

        // Read INFO_REQUEST fields
        var name = reader.ReadString();
        var instruction = reader.ReadString();
        var language = reader.ReadString();
        var numPrompts = reader.ReadUInt32();

        if (numPrompts > 100) // Sanity check
            throw new SshException($"Too many prompts in keyboard-interactive request: {numPrompts}");

        var prompts = new string[numPrompts];
        var echo = new bool[numPrompts];

        for (uint i = 0; i < numPrompts; i++)
        {
            prompts[i] = reader.ReadString();
            echo[i] = reader.ReadBoolean();
        }

        // Call the prompt handler to get responses
        string[] responses;
        try
        {
            responses = _credential.PromptHandler(instruction, prompts, echo);
        }
        catch (Exception ex)
        {
            throw new SshException("Prompt handler failed", ex);
        }

        if (responses == null || responses.Length != numPrompts)
        {
            throw new SshException($"Prompt handler returned invalid number of responses. Expected {numPrompts}, got {responses?.Length ?? 0}");
        }

        // Send INFO_RESPONSE
        var responseSize = 5; // SSH_MSG_USERAUTH_INFO_RESPONSE + response count
        foreach (var resp in responses)
        {
            responseSize += 4 + System.Text.Encoding.UTF8.GetByteCount(resp ?? ""); // string length + UTF-8 content
        }

        var infoResponse = new byte[responseSize];
        var writer = new SshDataWriter(infoResponse);

        writer.WriteByte(SshConstants.SSH_MSG_USERAUTH_INFO_RESPONSE);
        writer.WriteUInt32(numPrompts);
        for (uint i = 0; i < numPrompts; i++)
        {
            writer.WriteString(responses[i] ?? "");
        }

        await transport.SendPacketAsync(infoResponse[..writer.BytesWritten], ct).ConfigureAwait(false);
    }

    private AuthMethodResult HandleFailure(SshPacket response)
    {
        var reader = new SshDataReader(response.PayloadWithoutType.Span);

        // Read failure response
        var methods = reader.ReadNameList();
        var partialSuccess = reader.ReadBoolean();

        if (partialSuccess)
        {
            return new AuthMethodResult
            {
                Result = AuthResult.Partial,
                ContinueMethods = methods
            };
        }

        return AuthMethodResult.Failed(methods);
    }
}
