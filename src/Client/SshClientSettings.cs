using ZaltaBex.Authentication;
using ZaltaBex.Transport;

namespace ZaltaBex.Client;

/// <summary>
/// Represents the settings for creating an SSH client connection.
/// </summary>
public sealed class SshClientSettings
{
    /// <summary>
    /// Gets or sets the hostname or IP address of the SSH server.
    /// </summary>
    public string Host { get; set; } = "";

    /// <summary>
    /// Gets or sets the port number of the SSH server.
    /// Default is 22.
    /// </summary>
    public int Port { get; set; } = 22;

    /// <summary>
    /// Gets or sets the credential for user authentication.
    /// </summary>
    public SshCredential? Credential { get; set; }

    /// <summary>
    /// Gets or sets the connection timeout.
    /// Default is 30 seconds.
    /// </summary>
    public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets or sets the operation timeout for individual operations.
    /// Default is 60 seconds.
    /// </summary>
    public TimeSpan OperationTimeout { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Gets or sets the keep-alive interval.
    /// Default is zero (disabled).
    /// </summary>
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Gets or sets the host key verification mode.
    /// Default is <see cref="HostKeyVerificationMode.AutoAdd"/>.
    /// Set to <see cref="HostKeyVerificationMode.Strict"/> for production use.
    /// </summary>
    public HostKeyVerificationMode HostKeyVerification { get; set; }
        = HostKeyVerificationMode.AutoAdd;

    /// <summary>
    /// Gets or sets whether to automatically reconnect on disconnect.
    /// Default is false.
    /// </summary>
    public bool AutoReconnect { get; set; }

    /// <summary>
    /// Gets or sets the client version string.
    /// </summary>
    public string? ClientVersion { get; set; }

    /// <summary>
    /// Gets or sets the custom key exchange algorithms.
    /// </summary>
    public IList<string>? KeyExchangeAlgorithms { get; set; }

    /// <summary>
    /// Gets or sets the custom host key algorithms.
    /// </summary>
    public IList<string>? HostKeyAlgorithms { get; set; }

    /// <summary>
    /// Gets or sets the custom encryption algorithms.
    /// </summary>
    public IList<string>? EncryptionAlgorithms { get; set; }

    /// <summary>
    /// Gets or sets the custom MAC algorithms.
    /// </summary>
    public IList<string>? MacAlgorithms { get; set; }

    /// <summary>
    /// Gets or sets the custom compression algorithms.
    /// </summary>
    public IList<string>? CompressionAlgorithms { get; set; }

    /// <summary>
    /// Gets or sets the callback to verify the server's host key.
    /// Must be set when the mode is <see cref="HostKeyVerificationMode.Callback"/>.
    /// </summary>
    public Func<HostKeyEventArgs, bool>? HostKeyCallback { get; set; }

    /// <summary>
    /// Gets or sets the algorithm registry for this client.
    /// If null, the default <see cref="Cryptography.ProductionAlgorithmRegistry"/> will be used.
    /// </summary>
    /// <remarks>
    /// Setting this property allows using custom algorithms for testing or specific deployment requirements.
    /// </remarks>
    public Cryptography.ISshAlgorithmRegistry? AlgorithmRegistry { get; set; }

    /// <summary>
    /// Validates the settings and throws if invalid.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when settings are invalid.</exception>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host))
        {
            throw new InvalidOperationException("Host must be specified");
        }

        if (Port <= 0 || Port > 65535)
        {
            throw new InvalidOperationException("Port must be between 1 and 65535");
        }

        if (ConnectionTimeout <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("ConnectionTimeout must be positive");
        }

        if (OperationTimeout <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("OperationTimeout must be positive");
        }

        if (KeepAliveInterval < TimeSpan.Zero)
        {
            throw new InvalidOperationException("KeepAliveInterval cannot be negative");
        }

        if (HostKeyVerification == HostKeyVerificationMode.Callback && HostKeyCallback == null)
        {
            throw new InvalidOperationException(
                "HostKeyCallback must be set when using Callback verification mode");
        }
    }
}
