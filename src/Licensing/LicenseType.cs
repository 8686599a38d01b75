namespace ZaltaBex.Licensing;

/// <summary>
/// Licence tier.
/// </summary>
public enum LicenseType
{
    /// <summary>No licence.</summary>
    None,

    /// <summary>Trial licence.</summary>
    Trial,

    /// <summary>Single developer licence.</summary>
    Developer,

    /// <summary>Team licence.</summary>
    Team,

    /// <summary>Enterprise licence.</summary>
    Enterprise
}
