namespace ZaltaBex.Licensing;

/// <summary>
/// Features a licence grants, and the feature sets of the tiers.
/// </summary>
[Flags]
public enum LicenseFeatures
{
    /// <summary>No features.</summary>
    None = 0,

    /// <summary>SSH connections: transport, authentication, commands and shells.</summary>
    BasicSsh = 1 << 0,

    /// <summary>SFTP file transfer.</summary>
    Sftp = 1 << 1,

    /// <summary>Local and remote port forwarding.</summary>
    PortForwarding = 1 << 2,

    /// <summary>Features of the Developer tier.</summary>
    Developer = BasicSsh | Sftp,

    /// <summary>Features of the Team (and Trial) tier.</summary>
    Team = Developer | PortForwarding,

    /// <summary>Features of the Enterprise tier.</summary>
    Enterprise = Team
}
