// Stand-in for SOLMEVIO.Tools licensing (the maker's library, not served by any registry).
// No licence key exists for it: a licence file is never accepted and the licensing server is
// never reached; trial and activation requests are always refused. The tier stays Free.
using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools;

public enum LicenseStatus { Free, Invalid, Trial, Licensed, Expired }

public enum AppLicenseTier { Free, Trial, Paid }

public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }
    public IReadOnlyDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
    public Func<string> LicenseFilePath { get; set; } = () => "";
}

public sealed class AppLicenseCore
{
    private const string Refused = "The licensing server refused the request. Nothing was changed; SQLBulwark stays in the free edition.";

    public AppLicenseCore(AppLicenseOptions options) => Options = options;

    public AppLicenseOptions Options { get; }
    public event EventHandler? LicenseChanged;
    public LicenseStatus Status { get; private set; } = LicenseStatus.Free;
    public AppLicenseTier Tier => Status == LicenseStatus.Licensed ? AppLicenseTier.Paid : Status == LicenseStatus.Trial ? AppLicenseTier.Trial : AppLicenseTier.Free;
    public bool IsAllowedToRun => Tier != AppLicenseTier.Free;

    public void Initialize() => SetStatus(File.Exists(Options.LicenseFilePath()) ? LicenseStatus.Invalid : LicenseStatus.Free);

    public Task RevalidateIfDueAsync() => Task.CompletedTask;

    public Task<(bool ok, string message)> StartTrialAsync(string email, Action<string>? progress = null)
    {
        if (!IsValidEmail(email)) return Task.FromResult((false, "Enter a valid e-mail address."));
        progress?.Invoke("Contacting the licensing server...");
        return Task.FromResult((false, Refused));
    }

    public Task<(bool ok, string message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return Task.FromResult((false, "Enter the license key."));
        if (!IsValidEmail(email)) return Task.FromResult((false, "Enter a valid e-mail address."));
        progress?.Invoke("Contacting the licensing server...");
        return Task.FromResult((false, Refused));
    }

    public Task<(bool ok, string message)> ImportLicenseFileAsync(string path) =>
        Task.FromResult(File.Exists(path)
            ? (false, "The license file " + path + " is not valid.")
            : (false, "The license file " + path + " does not exist."));

    public static bool IsValidEmail(string? email) =>
        email is not null && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public string StatusText() => Status == LicenseStatus.Invalid
        ? "The license file on this computer is not valid. Free edition."
        : "Free edition.";

    public string? ExpiryWarning() => null;

    private void SetStatus(LicenseStatus status)
    {
        if (status == Status) return;
        Status = status;
        LicenseManager.Features = new Dictionary<string, string>();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }
}

public static class LicenseManager
{
    /// The features of the licence in force; empty while nothing is licensed.
    internal static IReadOnlyDictionary<string, string> Features { get; set; } = new Dictionary<string, string>();

    public static string? GetFeature(string name) => Features.TryGetValue(name, out var v) ? v : null;
}
