using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaltaBex.Authentication;
using ZaltaBex.Transport;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// Provides SSH authentication services.
/// Orchestrates authentication methods and manages the authentication flow.
/// </summary>
public sealed class AuthenticationService : IAuthenticationService
{
    /// <summary>
    /// Authenticates to the remote server using the provided credential.
    /// </summary>
    /// <param name="transport">The SSH transport layer (must be in Connected state).</param>
    /// <param name="credential">The credential to use for authentication.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The authentication result.</returns>
    /// <exception cref="ArgumentNullException">Thrown when transport or credential is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when transport is not in Connected state.</exception>
    public async ValueTask<AuthResult> AuthenticateAsync(
        ISshTransport transport,
        SshCredential credential,
        CancellationToken ct = default)
    {
        if (transport == null)
            throw new ArgumentNullException(nameof(transport));
        if (credential == null)
            throw new ArgumentNullException(nameof(credential));

        if (transport.State != SshTransportState.Connected)
            throw new InvalidOperationException(
                $"Transport must be in Connected state before authentication. Current state: {transport.State}");

        // Request ssh-userauth service
        await transport.RequestServiceAsync("ssh-userauth", ct)
            .ConfigureAwait(false);

        // Create authentication method based on credential type
        IAuthenticationMethod method = credential switch
        {
            PasswordCredential password =>
                new PasswordAuthMethod(password),

            PrivateKeyCredential privateKey =>
                new PublicKeyAuthMethod(privateKey, true),

            KeyboardInteractiveCredential keyboardInteractive =>
                new KeyboardInteractiveAuthMethod(keyboardInteractive),

            _ => throw new ArgumentException(
                $"Unsupported credential type: {credential.GetType().Name}",
                nameof(credential))
        };

        // Perform authentication
        var result = await method.AuthenticateAsync(
            transport,
            credential.Username,
            "ssh-connection",
            ct).ConfigureAwait(false);

        return result.Result;
    }

    /// <summary>
    /// Authenticates to the remote server using multiple authentication methods.
    /// </summary>
    /// <param name="transport">The SSH transport layer (must be in Connected state).</param>
    /// <param name="username">The username for authentication.</param>
    /// <param name="methods">The authentication methods to try, in order.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The authentication result.</returns>
    /// <exception cref="ArgumentNullException">Thrown when transport, username, or methods is null.</exception>
    /// <exception cref="ArgumentException">Thrown when username is null or empty.</exception>
    /// <exception cref="InvalidOperationException">Thrown when transport is not in Connected state.</exception>
    public async ValueTask<AuthResult> AuthenticateMultipleAsync(
        ISshTransport transport,
        string username,
        IEnumerable<IAuthenticationMethod> methods,
        CancellationToken ct = default)
    {
        if (transport == null)
            throw new ArgumentNullException(nameof(transport));
        if (string.IsNullOrEmpty(username))
            throw new ArgumentException("Username cannot be null or empty", nameof(username));
        if (methods == null)
            throw new ArgumentNullException(nameof(methods));

        if (transport.State != SshTransportState.Connected)
            throw new InvalidOperationException(
                $"Transport must be in Connected state before authentication. Current state: {transport.State}");

        // Request ssh-userauth service
        await transport.RequestServiceAsync("ssh-userauth", ct)
            .ConfigureAwait(false);

        const string serviceName = "ssh-connection";

        // Try each authentication method in order
        var methodList = new List<IAuthenticationMethod>(methods);
        foreach (var method in methodList)
        {
            var result = await method.AuthenticateAsync(
                transport,
                username,
                serviceName,
                ct).ConfigureAwait(false);

            switch (result.Result)
            {
                case AuthResult.Success:
                    return AuthResult.Success;

                case AuthResult.Failure:
                    // If no methods can continue, give up
                    if (result.ContinueMethods.Count == 0)
                        return AuthResult.Failure;
                    // Otherwise try next method
                    break;

                case AuthResult.Partial:
                    // Server requires additional authentication - try next method
                    break;
            }
        }

        // No method succeeded - overall failure
        return AuthResult.Failure;
    }
}
