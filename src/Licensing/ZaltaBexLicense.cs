/*
 * Holds one license as an immutable record set through init properties, and works out validity,
 * expiry, days remaining, price and feature checks from the current UTC clock on every read
 * instead of storing them. Static helpers map a license type to its default connection limit and
 * feature flags. The exception carries an error category, and the event data pairs the old license
 * with the new one.
 */
namespace ZaltaBex.Licensing;

using System.Text.Json.Serialization;
using ZaltaBex.Licensing;

/// <summary>
/// SSH ライセンスエンティティ。
/// </summary>
public sealed class License
{
    public LicenseType Type { get; init; }
    public string LicenseId { get; init; } = string.Empty;
    public string LicenseKey { get; init; } = string.Empty;
    public string LicenseeName { get; init; } = string.Empty;
    public string LicenseeEmail { get; init; } = string.Empty;
    public DateTime IssuedDate { get; init; } = DateTime.MinValue;
    public DateTime? ExpirationDate { get; init; }
    public int MaxConnections { get; init; } = 1;
    public LicenseFeatures Features { get; init; }

    /// <summary>
    /// 有効期限（ExpirationDate のエイリアス）
    /// </summary>
    public DateTime? Expires => ExpirationDate;

    // 算出プロパティ（計算値は保存しない）
    public bool IsValid => Type != LicenseType.None && !IsExpired;
    /// <summary>
    /// A null expiration date means the license never expires. Otherwise it counts as expired only
    /// once the current UTC time is strictly past that date.
    /// </summary>
    public bool IsExpired => ExpirationDate.HasValue && DateTime.UtcNow > ExpirationDate.Value;
    /// <summary>
    /// Gives -1 when there is no date, otherwise whole days truncated and clamped at zero: 36 hours
    /// left gives 1, and a past date gives 0.
    /// </summary>
    public int DaysRemaining => !ExpirationDate.HasValue
        ? -1
        : Math.Max(0, (ExpirationDate.Value - DateTime.UtcNow).Days);
    /// <summary>
    /// None and unknown types fall to the default arm and cost zero, the same as Trial.
    /// </summary>
    public decimal Price => Type switch
    {
        LicenseType.Trial => 0m,
        LicenseType.Developer => 99m,
        LicenseType.Team => 299m,
        LicenseType.Enterprise => 749m,
        _ => 0m,
    };

    /// <summary>
    /// Every requested bit must be set, so a combined mask needs all its parts. An invalid or
    /// expired license returns false whatever its flags.
    /// </summary>
    public bool HasFeature(LicenseFeatures feature) => IsValid && (Features & feature) == feature;

    /// <summary>
    /// 接続数制限取得（トライアル=2、開発者=5、チーム=25、エンタープライズ=0）。
    /// </summary>
    public static int GetDefaultConnectionLimit(LicenseType type) => type switch
    {
        LicenseType.Trial => 2,
        LicenseType.Developer => 5,
        LicenseType.Team => 25,
        LicenseType.Enterprise => 0,
        _ => 1,
    };

    /// <summary>
    /// 機能フラグ取得。
    /// </summary>
    public static LicenseFeatures GetDefaultFeatures(LicenseType type) => type switch
    {
        LicenseType.Trial or LicenseType.Team => LicenseFeatures.Team,
        LicenseType.Developer => LicenseFeatures.Developer,
        LicenseType.Enterprise => LicenseFeatures.Enterprise,
        _ => LicenseFeatures.None,
    };

    /// <summary>
    /// 空のライセンス。
    /// </summary>
    public static License Empty => new License
    {
        Type = LicenseType.None,
        Features = LicenseFeatures.None,
    };
}

/// <summary>
/// ライセンス例外クラス。
/// </summary>
public class LicenseException : Exception
{
    public LicenseErrorType ErrorType { get; }

    /// <summary>
    /// The category defaults to InvalidLicense when the caller gives none.
    /// </summary>
    public LicenseException(string message, LicenseErrorType errorType = LicenseErrorType.InvalidLicense)
        : base(message)
    {
        ErrorType = errorType;
    }

    public LicenseException(string message, Exception innerException, LicenseErrorType errorType = LicenseErrorType.InvalidLicense)
        : base(message, innerException)
    {
        ErrorType = errorType;
    }
}

/// <summary>
/// ライセンス変更イベントデータ。
/// </summary>
public sealed class LicenseChangedEventArgs : EventArgs
{
    public License OldLicense { get; }
    public License NewLicense { get; }

    public LicenseChangedEventArgs(License oldLicense, License newLicense)
    {
        OldLicense = oldLicense;
        NewLicense = newLicense;
    }
}
