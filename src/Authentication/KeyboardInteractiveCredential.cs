namespace ZaltaBex.Authentication;

/// <summary>
/// Credential for the "keyboard-interactive" authentication method (RFC 4256).
/// </summary>
public sealed class KeyboardInteractiveCredential : SshCredential
{
    /// <summary>
    /// Initializes a new instance of the <see cref="KeyboardInteractiveCredential"/> class.
    /// </summary>
    /// <param name="username">The user name to authenticate as.</param>
    /// <param name="promptHandler">
    /// Answers one round of server prompts: receives the instruction, the prompts and their echo flags,
    /// and returns one response for each prompt.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown when promptHandler is null.</exception>
    public KeyboardInteractiveCredential(string username, Func<string, string[], bool[], string[]> promptHandler)
        : base(username)
    {
        PromptHandler = promptHandler ?? throw new ArgumentNullException(nameof(promptHandler));
    }

    /// <summary>
    /// Gets the handler that answers the server's prompts (instruction, prompts, echo flags → responses).
    /// </summary>
    public Func<string, string[], bool[], string[]> PromptHandler { get; }
}
