/*
 * Static facade that builds one shared AppLicenseCore from fixed product options and passes its
 * licensing calls through to it. The license file path is handed to the core as a delegate rather
 * than a string, so a LicenseFilePathOverride set after startup is seen whenever the core
 * evaluates it. The static constructor turns the core's change event into the parameterless
 * LicenseChanged event, so listeners need not depend on the core's event signature.
 */
using SOLMEVIO.Tools;
using SQLBulwark.Core.Config;

namespace SQLBulwark.Core.Licensing;

public static class AppLicense
{
    public const string ProductKey = "SQLBulwark";
    public const string PurchaseUrl = "https://www.vendor.example/products_services";
    public const int TrialDays = 7;
    public const string PrivacyUrl = "https://www.vendor.example/privacy";
    public const string SupportUrl = "https://support.example/d/vendor";

    /// <summary>
    /// Holds PEM public keys, and lookups ignore case. Static initializers run in textual order, so
    /// this must stay above Core, whose options read it; moved below, Core would receive null.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["8738ecc8857a3f06"] = "-----BEGIN PUBLIC KEY-----\n"
            + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMPnV19M5UCDttTVnUBaUniuDC0Qjk7xJcbfbg4Rx\n"
            + "DyywhN9FWNd7IJB77DOqndu8FoqXbgJnrKhHN9ESYlZ49A==\n"
            + "-----END PUBLIC KEY-----",
    };

    /// <summary>
    /// Created once for the process; every status, activation and trial call on this class goes
    /// through this instance.
    /// </summary>
    public static AppLicenseCore Core { get; } = new(new AppLicenseOptions
    {
        ProductKey = ProductKey,
        DisplayName = ProductKey,
        PurchaseUrl = PurchaseUrl,
        PrivacyUrl = PrivacyUrl,
        SupportUrl = SupportUrl,
        TrialDays = TrialDays,
        PinnedKeys = PinnedKeys,
        LicenseFilePath = () => LicenseFilePath,
    });

    public static event Action? LicenseChanged;

    static AppLicense()
    {
        // The static constructor runs after the initializers above, so Core exists here. The
        // subscription lives as long as the process, and the relay drops the sender and arguments.
        Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();
    }

    public static string? LicenseFilePathOverride { get; set; }

    /// <summary>
    /// A null, empty or whitespace override (for example "  ") falls back to Paths.LicenseFile; any
    /// other value is used as given, without trimming.
    /// </summary>
    public static string LicenseFilePath => string.IsNullOrWhiteSpace(LicenseFilePathOverride)
        ? Paths.LicenseFile
        : LicenseFilePathOverride!;

    public static bool IsPaidEdition => Core.IsAllowedToRun;

    public static LicenseStatus Status => Core.Status;

    public static void Initialize() => Core.Initialize();
    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();
    public static Task<(bool ok, string message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);
    public static Task<(bool ok, string message)> ImportLicenseFileAsync(string path) => Core.ImportLicenseFileAsync(path);
    public static Task<(bool ok, string message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Core.StartTrialAsync(email, progress);
    public static bool IsValidEmail(string? email) => AppLicenseCore.IsValidEmail(email);
    public static string StatusText() => Core.StatusText();
    public static string? ExpiryWarning() => Core.ExpiryWarning();
}
