/*
 * Optionally adds a Serilog AutoTicket sink that forwards Error and Fatal events, with a key taken
 * from an override value or from metadata embedded in this assembly. The extension overload
 * gathers both candidate keys and passes them to the second overload, which reports through its
 * out flag whether the sink was added. Neither overload lets an exception out: failures go to
 * Serilog's SelfLog through Report, and the configuration passed in is returned so logger setup
 * can continue.
 */
using System.Reflection;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace SQLBulwark.Core.Logging;

public static class AutoTicketLogging
{
    public const string KeyEnvironmentVariable = "SQLBULWARK_AUTOTICKET_KEY";
    public const string KeyMetadataName = "AutoTicketIngestKey";
    public const string EnvironmentName = "customer";
    internal const string KeyPrefix = "at_";

    /// <summary>
    /// Extension entry point for startup code. Its own catch covers exceptions thrown while the
    /// keys are read, before the inner overload's handler is reached.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(
        this LoggerConfiguration configuration,
        string appName,
        string appVersion)
    {
        try
        {
            return AddAutoTicket(
                configuration,
                appName,
                appVersion,
                EmbeddedKey(),
                TestKeyOverride(),
                extraOptions: null,
                out _);
        }
        catch (Exception ex)
        {
            Report(ex);
            return configuration;
        }
    }

    /// <summary>
    /// Takes both keys as parameters so a caller can pick the keys and add extra sink options, then
    /// read from the out flag whether the sink was added.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(
        LoggerConfiguration configuration,
        string appName,
        string appVersion,
        string? embeddedKey,
        string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions,
        out bool added)
    {
        // Set first so that the early return for a missing key also leaves it false.
        added = false;
        try
        {
            var key = ResolveKey(embeddedKey, environmentKey);
            if (key is null)
            {
                return configuration;
            }

            // The defaults below are applied first and extraOptions runs last, so a caller can
            // override any of them. IncludeProperties is false, so event properties are excluded.
            configuration.WriteTo.AutoTicket(key, options =>
            {
                options.AppName = appName;
                options.AppVersion = appVersion;
                options.Environment = EnvironmentName;
                options.IncludeProperties = false;
                extraOptions?.Invoke(options);
            }, LogEventLevel.Error);
            added = true;
        }
        catch (Exception ex)
        {
            added = false;
            Report(ex);
        }
        return configuration;
    }

    public static string? TestKeyOverride() => null;

    /// <summary>
    /// The override wins only if it normalizes to a key: " at_x " gives "at_x", while "bad" falls
    /// back to the embedded key.
    /// </summary>
    public static string? ResolveKey(string? embeddedKey, string? environmentKey)
        => Normalize(environmentKey) ?? Normalize(embeddedKey);

    public static string? Normalize(string? key)
    {
        var value = key?.Trim();
        // The trimmed key must begin with "at_" (case-sensitive) and have at least one more
        // character, so "at_" and "AT_abc" both give null.
        return value is not null && value.Length > KeyPrefix.Length
               && value.StartsWith(KeyPrefix, StringComparison.Ordinal)
            ? value
            : null;
    }

    /// <summary>
    /// Three-part version of the entry assembly, or "0.0.0" when that assembly or its version is
    /// unavailable.
    /// </summary>
    public static string CurrentVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Reads metadata from this library's assembly, not the entry assembly. The first attribute
    /// whose key matches exactly wins, and null means none was found.
    /// </summary>
    public static string? EmbeddedKey()
        => typeof(AutoTicketLogging).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal))
            ?.Value;

    /// <summary>
    /// Only the exception type name is written. The inner catch keeps a failing SelfLog from
    /// turning error handling into a new exception during logger setup.
    /// </summary>
    private static void Report(Exception ex)
    {
        try
        {
            SelfLog.WriteLine(
                "SQLBulwark: AutoTicket error reports are off ({0})",
                ex.GetType().Name);
        }
        catch
        {
        }
    }
}
