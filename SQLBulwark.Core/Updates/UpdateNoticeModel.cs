using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SQLBulwark.Core.Config;

namespace SQLBulwark.Core.Updates;

/// One message for the notice bar.
public sealed class UpdateNotice
{
    public UpdateNoticeKind Kind { get; set; }
    public string Text { get; set; } = "";
    public string? ReleaseNotesUrl { get; set; }
    /// The version a NewVersion notice offers, which "Skip this version" skips.
    public string Version { get; set; } = "";
    public bool OfferAddToRatchet { get; set; }
}

/// What the Ratchet service said; nothing new when the check was off or failed.
public sealed class UpdateCheckResult
{
    public string? Version { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public string? Text { get; set; }
    public string? RatchetText { get; set; }
}

/// The user's choices about update messages, kept in one small file under Paths.Root.
public sealed class UpdatePreferences
{
    public bool MessagesOff { get; set; }
    public string SkippedVersion { get; set; } = "";
    public DateTime? ReminderShownUtc { get; set; }
    public bool ReminderOff { get; set; }
}

/// <summary>
/// Asks SOLMEVIO's Ratchet service whether a newer version exists, sending only the product and
/// its version, and turns the answer into notices. The DisableUpdateChecks policy turns the check
/// off. The service address can be moved with SQLBULWARK_UPDATE_URL.
/// </summary>
public sealed class UpdateNoticeModel
{
    public const string Product = "SQLBulwark";
    public const string UrlVariable = "SQLBULWARK_UPDATE_URL";
    public const string DefaultServiceUrl = "https://ratchet.vendor.example/api/latest";
    public const string PolicyKey = @"Software\Policies\SOLMEVIO\SQLBulwark";
    /// The Ratchet reminder comes back this long after "Remind me later".
    public static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(30);
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// The last character may not be a period, comma, semicolon, colon, !, ? or closing
    /// parenthesis, so punctuation after a link in a sentence stays out of it.
    /// </summary>
    private static readonly Regex Link = new(@"https?://[^\s""'<>]+[^\s""'<>.,;:!?)]", RegexOptions.IgnoreCase);

    private UpdateNoticeModel(string version) => CurrentVersion = version;

    public string CurrentVersion { get; }

    public static UpdateNoticeModel ForProduct(string version) => new(version);

    private static string PreferencesFile => Path.Combine(Paths.Root, "update-messages.json");

    /// The local Ratchet app keeps the programs it updates in this file; it is on this computer when the file is there.
    public static string RatchetAppsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "Ratchet", "apps.json");

    public bool MessagesOff => Load().MessagesOff;

    /// <summary>
    /// Passing true clears MessagesOff.
    /// </summary>
    public void SetMessages(bool on) => Change(p => p.MessagesOff = !on);
    public void SkipVersion(UpdateNotice notice) => Change(p => p.SkippedVersion = notice.Version);
    public void ReminderShown() => Change(p => p.ReminderShownUtc = DateTime.UtcNow);
    public void DontShowReminderAgain() => Change(p => p.ReminderOff = true);

    public static bool ChecksDisabledByPolicy()
    {
        // Either hive turns checks off. The value must be the number 1, and a string "1" does not
        // count. A key that can't be read is passed over.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = hive.OpenSubKey(PolicyKey);
                if (key?.GetValue("DisableUpdateChecks") is int v && v == 1) return true;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return false;
    }

    /// Only cancellation is thrown; a failed check gives a result with nothing new.
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancel = default)
    {
        if (ChecksDisabledByPolicy()) return new UpdateCheckResult();
        var baseUrl = Environment.GetEnvironmentVariable(UrlVariable);
        // An empty or unset variable uses the default. Version 1.2.3 is sent as version=1.2.3.
        var url = (string.IsNullOrEmpty(baseUrl) ? DefaultServiceUrl : baseUrl)
                  + "?product=" + Uri.EscapeDataString(Product) + "&version=" + Uri.EscapeDataString(CurrentVersion);
        try
        {
            // A timeout after 15 seconds arrives as TaskCanceledException while cancel is not
            // requested, so it counts as a failed check.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var response = await http.GetAsync(url, cancel);
            response.EnsureSuccessStatusCode();
            // A body of JSON null also gives an empty result.
            return JsonSerializer.Deserialize<UpdateCheckResult>(await response.Content.ReadAsStringAsync(), Json) ?? new();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or IOException or InvalidOperationException
                                   && !cancel.IsCancellationRequested)
        {
            Serilog.Log.Information("Update check failed: {Message}", ex.Message);
            return new UpdateCheckResult();
        }
    }

    public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult result)
    {
        var prefs = Load();
        var notices = new List<UpdateNotice>();
        if (prefs.MessagesOff) return notices;
        // Both versions must parse as System.Version, which compares by number: 1.10.0 is newer
        // than 1.9.0. The skip compares the text as sent, so skipping 1.2 does not hide 1.2.0.
        if (Version.TryParse(result.Version, out var newest) && Version.TryParse(CurrentVersion, out var running)
            && newest > running && result.Version != prefs.SkippedVersion)
        {
            notices.Add(new UpdateNotice
            {
                Kind = UpdateNoticeKind.NewVersion,
                Version = result.Version!,
                Text = result.Text ?? $"SQLBulwark {result.Version} is available.",
                ReleaseNotesUrl = IsWebLink(result.ReleaseNotesUrl) ? result.ReleaseNotesUrl : null,
            });
        }
        // Shown when it was never shown or was shown more than 30 days ago, whatever the check
        // returned. Listing it here does not record it; ReminderShown does.
        if (!prefs.ReminderOff && (prefs.ReminderShownUtc is not { } shown || DateTime.UtcNow - shown > ReminderInterval))
        {
            notices.Add(new UpdateNotice
            {
                Kind = UpdateNoticeKind.Ratchet,
                Text = result.RatchetText ?? "Let SOLMEVIO Ratchet keep SQLBulwark up to date.",
                OfferAddToRatchet = File.Exists(RatchetAppsFile) && !RatchetApps().Contains(Product, StringComparer.OrdinalIgnoreCase),
            });
        }
        return notices;
    }

    /// Adds SQLBulwark to the local Ratchet app's list; nothing leaves this computer.
    public Task<(bool added, string message)> AddToRatchetAsync()
    {
        if (!File.Exists(RatchetAppsFile)) return Task.FromResult((false, "Ratchet is not installed on this computer."));
        try
        {
            var apps = RatchetApps();
            // Adding is skipped when SQLBulwark is already listed, compared without case, but the
            // file is still rewritten.
            if (!apps.Contains(Product, StringComparer.OrdinalIgnoreCase)) apps.Add(Product);
            File.WriteAllText(RatchetAppsFile, JsonSerializer.Serialize(apps, Json));
            return Task.FromResult((true, "SQLBulwark was added to Ratchet, which now keeps it up to date."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Task.FromResult((false, "SQLBulwark could not be added to Ratchet: " + ex.Message));
        }
    }

    public static IEnumerable<(int start, int length, string url)> LinksIn(string text) =>
        Link.Matches(text).Cast<Match>().Where(m => IsWebLink(m.Value)).Select(m => (m.Index, m.Length, m.Value));

    public static bool IsWebLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static List<string> RatchetApps() =>
        JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RatchetAppsFile)) ?? new();

    private static UpdatePreferences Load()
    {
        try
        {
            // A missing, unreadable or malformed file gives the defaults: messages on, nothing
            // skipped, reminder due.
            return File.Exists(PreferencesFile)
                ? JsonSerializer.Deserialize<UpdatePreferences>(File.ReadAllText(PreferencesFile), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new UpdatePreferences();
        }
    }

    /// <summary>
    /// Reads, changes and rewrites the whole file. Writing a temporary file first and then moving
    /// it over keeps the old file whole if the write fails. Write errors reach the caller.
    /// </summary>
    private static void Change(Action<UpdatePreferences> change)
    {
        var prefs = Load();
        change(prefs);
        Directory.CreateDirectory(Paths.Root);
        var tmp = PreferencesFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(prefs, Json));
        File.Move(tmp, PreferencesFile, overwrite: true);
    }
}
