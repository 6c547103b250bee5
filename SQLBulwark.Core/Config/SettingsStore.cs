using System.Text.Json;
using System.Text.Json.Serialization;

namespace SQLBulwark.Core.Config;

public enum AuthKind { Windows, Sql }

public sealed class InstanceConfig
{
    /// <summary>
    /// Set on construction and replaced when the JSON has an Id, so an entry saved without one gets
    /// a new Id each load and loses its stored password.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Server { get; set; } = "";
    /// <summary>
    /// Stored by member name, so renaming an AuthKind member breaks existing settings files.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AuthKind Auth { get; set; } = AuthKind.Windows;
    public string User { get; set; } = "";
    public bool TrustServerCertificate { get; set; } = true;
    public string Group { get; set; } = "";
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Server : Name;
}

/// Application settings. A stored SQL password is never in this file (see CredentialStore).
public sealed class AppSettings
{
    public List<InstanceConfig> Instances { get; set; } = new();
    public int ScanEveryHours { get; set; } = 12;
    public bool ScheduledScans { get; set; } = true;
}

public static class SettingsStore
{
    /// <summary>
    /// Property names are matched case-sensitively, so hand-edited settings must keep the exact
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load(string? path = null)
    {
        path ??= Paths.SettingsFile;
        try
        {
            if (!File.Exists(path)) return new AppSettings();
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
            // A null list or null entries in the file are dropped, so callers can iterate
            // Instances without null checks.
            s.Instances = (s.Instances ?? new List<InstanceConfig>()).Where(i => i is not null).ToList();
            return s;
        }
        catch (Exception ex) when (ex is JsonException or UnauthorizedAccessException)
        {
            // Either failure moves the file aside and starts from defaults. A read that failed
            // only because the file was locked throws, so the next save cannot overwrite it.
            try { File.Move(path, path + ".damaged", overwrite: true); } catch (IOException) { }
            return new AppSettings();
        }
    }

    /// Write to a sibling temp file then move it over the target, so a crash or a second process never
    /// leaves settings.json half-written.
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp name is fixed, so two concurrent saves race on the same temp file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        File.Move(tmp, path, overwrite: true);
    }
}
