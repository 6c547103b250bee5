using SOLMEVIO.Tools;

namespace SQLBulwark.Core.Licensing;

/// <summary>
/// The instance allowance a license grants, read from its maxInstances feature.
/// Only a paid license is capped; a missing value or "unlimited" means no cap,
/// and a value that is not a positive number falls back to DefaultLimit.
/// </summary>
public static class InstancePlan
{
    public const string FeatureName = "maxInstances";
    public const int DefaultLimit = 3;

    public static int? LimitFor(AppLicenseTier tier, string? feature)
    {
        if (tier != AppLicenseTier.Paid)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(feature))
        {
            return null;
        }
        if (feature.Trim().Equals("unlimited", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // int.TryParse allows surrounding whitespace. For example, "10" gives 10, while "0", "-2"
        // or "abc" give 3.
        return int.TryParse(feature, out var n) && n > 0 ? n : DefaultLimit;
    }

    public static int? Current() => LimitFor(AppLicense.Core.Tier, LicenseManager.GetFeature(FeatureName));

    /// <summary>
    /// Null when there is no cap or the count is within it. For example, a limit of 3 with 3
    /// instances gives null, and with 4 gives the message.
    /// </summary>
    public static string? Problem(int? limit, int instances) =>
        limit is { } max && instances > max
            ? $"Your plan covers up to {max} SQL Server instances and {instances} are listed. Remove some, or upgrade at {AppLicense.PurchaseUrl}."
            : null;
}
