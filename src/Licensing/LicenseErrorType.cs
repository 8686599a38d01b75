namespace ZaltaBex.Licensing;

/// <summary>
/// Why a licence check failed.
/// </summary>
public enum LicenseErrorType
{
    /// <summary>The licence is missing or not valid.</summary>
    InvalidLicense,

    /// <summary>The licence has expired.</summary>
    Expired,

    /// <summary>The licence does not include the feature.</summary>
    FeatureNotLicensed,

    /// <summary>The licence's connection limit is reached.</summary>
    ConnectionLimitReached
}
