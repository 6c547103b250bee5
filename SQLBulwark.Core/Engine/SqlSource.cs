/*
 * Defines read-only query access to one SQL Server instance and a T-SQL script that grants a scan
 * login its rights. SqlSource builds an encrypted connection from an InstanceConfig. It uses SQL
 * authentication with the given password, or Windows integrated security otherwise. Callers open
 * the connection once, then run queries. Each query switches to its database and reads every row
 * into a map of column name to invariant-culture string.
 */
using System.Data.SqlClient;
using System.Globalization;
using SQLBulwark.Core.Config;

namespace SQLBulwark.Core.Engine;

/// Read-only access to one SQL Server instance.
public interface ISqlSource : IAsyncDisposable
{
    /// <summary>
    /// Must finish before QueryAsync, because changing database needs an open connection.
    /// </summary>
    Task OpenAsync(CancellationToken ct);
    Task<List<Row>> QueryAsync(string database, string sql, CancellationToken ct);
}

/// <summary>
/// The GO lines are batch separators for client tools such as sqlcmd or SSMS. The server does not
/// understand them, so the script is not meant to run as a single command.
/// </summary>
public static class ScanLoginScript
{
    /// What an account needs for every check, including database-level permissions.
    public const string Text =
        "-- SQLBulwark scan login: read-only rights, run once per SQL Server instance as a sysadmin.\r\n" +
        "-- Replace the password. For Windows authentication create a login for the account that runs SQLBulwark instead (see the second block).\r\n" +
        "USE [master];\r\nGO\r\n" +
        "CREATE LOGIN [sqlbulwark_scan] WITH PASSWORD = N'<a long random password>', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF;\r\n" +
        "-- Windows alternative:  CREATE LOGIN [DOMAIN\\svc-sqlbulwark] FROM WINDOWS;   (then use that name below)\r\nGO\r\n" +
        "GRANT VIEW SERVER STATE TO [sqlbulwark_scan];\r\n" +
        "GRANT VIEW ANY DEFINITION TO [sqlbulwark_scan];\r\n" +
        "GRANT VIEW ANY DATABASE TO [sqlbulwark_scan];\r\n" +
        "GRANT CONNECT ANY DATABASE TO [sqlbulwark_scan];          -- SQL Server 2014 and later: connect to every database to read its users and permissions\r\n" +
        "CREATE USER [sqlbulwark_scan] FOR LOGIN [sqlbulwark_scan];                  -- a database user in master is needed to grant EXECUTE on an object\r\n" +
        "GRANT EXECUTE ON master.sys.xp_instance_regread TO [sqlbulwark_scan];   -- reads Force Encryption and login auditing\r\nGO\r\n" +
        "-- Backup and Agent job checks read msdb:\r\n" +
        "USE [msdb];\r\nGO\r\n" +
        "CREATE USER [sqlbulwark_scan] FOR LOGIN [sqlbulwark_scan];\r\n" +
        "ALTER ROLE [db_datareader] ADD MEMBER [sqlbulwark_scan];\r\n" +
        "ALTER ROLE [SQLAgentReaderRole] ADD MEMBER [sqlbulwark_scan];   -- read the Agent jobs and their steps\r\nGO\r\n" +
        "-- OPTIONAL: the password-strength checks (blank, same-as-name, common passwords) read password hashes, which needs CONTROL SERVER.\r\n" +
        "-- CONTROL SERVER is a very strong right. Grant it only if you want those checks; without it they are shown as \"could not check\".\r\n" +
        "-- USE [master]; GRANT CONTROL SERVER TO [sqlbulwark_scan];";
}

/// <summary>
/// One connection to one instance, always encrypted. Each query names its database, master when
/// none is given; every value comes back as an invariant string.
/// </summary>
public sealed class SqlSource(InstanceConfig instance, string? password) : ISqlSource
{
    /// <summary>
    /// The connection is created with the object but stays closed until OpenAsync.
    /// </summary>
    private readonly SqlConnection _connection = new(ConnectionString(instance, password));

    private static string ConnectionString(InstanceConfig instance, string? password)
    {
        // Encrypt is always on. When TrustServerCertificate is true, the server certificate is not
        // validated.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = instance.Server,
            Encrypt = true,
            TrustServerCertificate = instance.TrustServerCertificate,
            ApplicationName = "SQLBulwark",
        };
        if (instance.Auth == AuthKind.Sql)
        {
            b.UserID = instance.User;
            // A null password is sent as an empty string.
            b.Password = password ?? "";
        }
        else b.IntegratedSecurity = true;
        // With integrated security, the login is the Windows account running the process.
        return b.ConnectionString;
    }

    public Task OpenAsync(CancellationToken ct) => _connection.OpenAsync(ct);

    public async Task<List<Row>> QueryAsync(string? database, string sql, CancellationToken ct)
    {
        // The database is switched on every call, so a query without a database always runs in
        // master and never in the one used last.
        _connection.ChangeDatabase(database ?? "master");
        using var cmd = new SqlCommand(sql, _connection);
        using var reader = await cmd.ExecuteReaderAsync(ct);
        var rows = new List<Row>();
        while (await reader.ReadAsync(ct))
        {
            // Column names ignore case, and a later column with the same name overwrites an
            // earlier one.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                values[reader.GetName(i)] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "";
            rows.Add(new Row(values));
        }
        return rows;
    }

    public ValueTask DisposeAsync()
    {
        // Disposal is synchronous, and the returned ValueTask is already complete.
        _connection.Dispose();
        return default;
    }
}
