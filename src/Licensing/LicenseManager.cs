namespace ZaltaBex.Licensing;

/// <summary>
/// Checks the library's licence. It holds <see cref="License.Empty"/>: no licence is installed, so
/// <see cref="RequireFeature"/> refuses every feature.
/// </summary>
public sealed class LicenseManager
{
    private readonly License _license = License.Empty;
    private readonly object _lock = new();
    private int _activeConnections;

    private LicenseManager()
    {
    }

    /// <summary>
    /// Gets the process-wide licence manager.
    /// </summary>
    public static LicenseManager Instance { get; } = new();

    /// <summary>
    /// Throws unless the licence is valid and includes the feature.
    /// </summary>
    /// <param name="feature">The required feature.</param>
    /// <exception cref="LicenseException">Thrown when the licence has expired or lacks the feature.</exception>
    public void RequireFeature(LicenseFeatures feature)
    {
        if (_license.IsExpired)
            throw new LicenseException("The ZaltaBex licence has expired", LicenseErrorType.Expired);
        if (!_license.HasFeature(feature))
            throw new LicenseException($"The ZaltaBex licence does not include {feature}", LicenseErrorType.FeatureNotLicensed);
    }

    /// <summary>
    /// Counts a new connection against the licence's connection limit (0 = unlimited).
    /// </summary>
    /// <exception cref="LicenseException">Thrown when the limit is reached.</exception>
    public void AcquireConnection()
    {
        lock (_lock)
        {
            if (_license.MaxConnections > 0 && _activeConnections >= _license.MaxConnections)
                throw new LicenseException(
                    $"The ZaltaBex licence allows {_license.MaxConnections} concurrent connection(s)",
                    LicenseErrorType.ConnectionLimitReached);
            _activeConnections++;
        }
    }

    /// <summary>
    /// Releases a connection counted by <see cref="AcquireConnection"/>.
    /// </summary>
    public void ReleaseConnection()
    {
        lock (_lock)
        {
            if (_activeConnections > 0)
                _activeConnections--;
        }
    }
}
