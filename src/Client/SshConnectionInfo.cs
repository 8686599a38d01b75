using ZaltaBex.Transport;

namespace ZaltaBex.Client;

/// <summary>
/// SSH connection information
/// </summary>
public sealed class SshConnectionInfo
{
    /// <summary>
    /// Target host
    /// </summary>
    public string Host { get; }

    /// <summary>
    /// Target port
    /// </summary>
    public int Port { get; }

    /// <summary>
    /// Server version string
    /// </summary>
    public string? ServerVersion { get; }

    /// <summary>
    /// Client version string
    /// </summary>
    public string ClientVersion { get; }

    /// <summary>
    /// Session identifier
    /// </summary>
    public byte[]? SessionId { get; }

    /// <summary>
    /// Connection algorithms
    /// </summary>
    public SshAlgorithmSet? Algorithms { get; }

    /// <summary>
    /// Username
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// Authentication state
    /// </summary>
    public bool IsAuthenticated { get; }

    internal SshConnectionInfo(
        string host,
        int port,
        string? serverVersion,
        string clientVersion,
        byte[]? sessionId,
        SshAlgorithmSet? algorithms,
        string username,
        bool isAuthenticated)
    {
        Host = host;
        Port = port;
        ServerVersion = serverVersion;
        ClientVersion = clientVersion;
        SessionId = sessionId;
        Algorithms = algorithms;
        Username = username;
        IsAuthenticated = isAuthenticated;
    }
}
