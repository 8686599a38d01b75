namespace ZaltaBex.Sftp;

/// <summary>
/// Writes the body of an SFTP request (everything after the request id).
/// </summary>
/// <param name="writer">The writer over the request buffer.</param>
internal delegate void SftpBodyWriter(ref SftpDataWriter writer);

/// <summary>
/// An SFTP session: the negotiated protocol version, the server's extensions and the request/reply exchange.
/// </summary>
internal interface ISftpSession : IAsyncDisposable
{
    /// <summary>
    /// Gets the negotiated SFTP protocol version (0 before initialisation).
    /// </summary>
    int ProtocolVersion { get; }

    /// <summary>
    /// Gets a value indicating whether the session is initialised and its channel still open.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// Returns whether the server announced the extension in its SSH_FXP_VERSION reply.
    /// </summary>
    /// <param name="extensionName">The extension name, e.g. "posix-rename@openssh.com".</param>
    bool SupportsExtension(string extensionName);

    /// <summary>
    /// Returns the data the server announced with the extension, or null if it did not announce it.
    /// </summary>
    /// <param name="extensionName">The extension name.</param>
    string? GetExtensionVersion(string extensionName);

    /// <summary>
    /// Returns every extension the server announced, name to data.
    /// </summary>
    IReadOnlyDictionary<string, string> GetExtensions();

    /// <summary>
    /// Sends a request with a fresh request id and returns the server's reply to it.
    /// </summary>
    /// <param name="type">The SSH_FXP_* request type.</param>
    /// <param name="capacity">An upper bound on the body size in bytes.</param>
    /// <param name="body">Writes the body after the request id.</param>
    /// <param name="ct">Cancellation token (stops the wait for the reply).</param>
    /// <returns>The reply packet without its length: reply type, request id, then the reply's fields.</returns>
    /// <exception cref="SftpException">If the session closes before the reply arrives.</exception>
    ValueTask<byte[]> RequestAsync(byte type, int capacity, SftpBodyWriter body, CancellationToken ct);
}
