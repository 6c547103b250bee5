namespace SQLBulwark.Core.Config;

/// <summary>
/// Where SQLBulwark keeps its data. Normally <c>%LOCALAPPDATA%\SOLMEVIO\SQLBulwark</c>, so each Windows user
/// has their own profile. Setting the SQLBULWARK_DATA environment variable to a folder overrides the whole
/// tree, which is how a second copy runs alongside the live one while testing without sharing scans,
/// schedules, or stored credentials with it.
/// </summary>
public static class Paths
{
    /// <summary>
    /// Read on every access, not cached, so changing SQLBULWARK_DATA at runtime moves every path.
    /// </summary>
    public static string Root
    {
        get
        {
            var over = Environment.GetEnvironmentVariable("SQLBULWARK_DATA");
            // An empty variable is treated as unset.
            return string.IsNullOrEmpty(over)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "SQLBulwark")
                : over;
        }
    }
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string CredentialFile => Path.Combine(Root, "credentials.dat");
    /// Log files hold queries and server metadata, so they live under the per-user profile, not in the
    /// install folder. SQLBULWARK_DATA moves this too, so a parallel copy keeps its own log.
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string ScanDir => Path.Combine(Root, "Scans");
    public static string ReportDir => Path.Combine(Root, "Reports");
    public static string BaselineDir => Path.Combine(Root, "Baselines");
    public static string AcceptedFile => Path.Combine(Root, "accepted-risks.json");

    /// Machine-scope license folder. When SQLBULWARK_DATA is set the license moves there too, so a
    /// side-by-side test copy does not read, or write, the licence the installed copy holds.
    public static string LicenseDir
    {
        get
        {
            // Reads the same override as Root; both must change together or a test copy shares the
            // installed licence.
            var over = Environment.GetEnvironmentVariable("SQLBULWARK_DATA");
            return string.IsNullOrEmpty(over)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SQLBulwark", "License")
                : Path.Combine(over, "License");
        }
    }
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    public static void EnsureAll()
    {
        // Creates only folders; settings, credentials and accepted-risks files sit directly in
        // Root, which is listed first.
        foreach (var d in new[] { Root, LogDir, ScanDir, ReportDir, BaselineDir, LicenseDir })
            Directory.CreateDirectory(d);
    }
}
