using System.Reflection;

namespace SQLBulwark.UI;

/// <summary>
/// The application's version and the statement of what it sends off this computer.
/// </summary>
internal static class AppInfo
{
    /// <summary>The version from the assembly's informational version (or its version number
    /// when that is missing); a '+metadata' suffix is stripped.</summary>
    public static string Version { get; } =
        (typeof(AppInfo).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "?").Split('+')[0];

    /// <summary>
    /// A compile-time constant written as plain text, so nothing ties it to the code that does the
    /// sending. Any change to licensing, error reporting or the update check needs this text edited
    /// to match.
    /// </summary>
    public const string Disclosure =
        "What SQLBulwark sends off this computer: to the SOLMEVIO licensing server, when you start a " +
        "trial, activate a key, or about every 12 hours to confirm the license is still valid: the " +
        "license key, your email address (trial and activation), a hashed machine id, the product " +
        "name and version. When SQLBulwark itself fails, the error (its message and where in the " +
        "program it happened, with passwords, e-mail addresses and the Windows user name in file paths " +
        "masked; the error text can still name a server or database SQLBulwark was working on) is " +
        "sent to SOLMEVIO's AutoTicket service (crashreports.example) so the bug gets fixed; this is always on " +
        "and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer " +
        "version exists (the version number only); an administrator's DisableUpdateChecks policy " +
        "turns that off. Nothing else leaves this computer: SQLBulwark connects only to the SQL " +
        "Servers you add, reads settings and metadata (it never reads your table data, and it never " +
        "changes a server), and the scan results, reports, history and saved passwords stay on this " +
        "computer.";
}
