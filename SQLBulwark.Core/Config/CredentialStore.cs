/*
 * Keeps SQL passwords in one file as a map of instance Id to password, encrypted with Windows
 * DPAPI for the current user plus fixed entropy bytes. Load decrypts and deserializes the map, and
 * Save serializes, encrypts and swaps the file in through a temp file. Set and Remove go through
 * LoadOrReset, which sets aside an unreadable file as ".damaged" and starts from an empty map.
 * They then change one entry and rewrite the whole map. TryGet catches read failures and returns
 * null with a message the user can act on.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SQLBulwark.Core.Config;

/// <summary>
/// SQL authentication passwords, keyed by instance Id, encrypted with DPAPI under the current
/// Windows user. The file is unreadable elsewhere. Never logged, never written to settings.json.
/// Windows-authenticated instances store nothing here.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Protect and Unprotect must get these same bytes; changing them makes every existing file
    /// fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SQLBulwark.Credentials.v1");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        // Keys ignore case, so "ABC" and "abc" are one entry, and the last one read from the file
        // wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing file is an empty map, not an error.
        if (!File.Exists(path)) return map;
        // Unprotect throws CryptographicException when the bytes cannot be decrypted for this
        // user; Load lets it reach the caller.
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        // The finally wipes the decrypted bytes even when deserializing throws.
        try
        {
            // A file holding JSON null deserializes to null and is read as empty.
            foreach (var (k, v) in JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new())
                map[k] = v;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        return map;
    }

    public static void Save(IReadOnlyDictionary<string, string> entries, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // These bytes are the plaintext passwords, so they are zeroed once written.
        var json = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            // Writing the encrypted bytes to a temp file and then moving it over the target means
            // a crash mid-write leaves the previous file whole.
            var write = path + ".tmp";
            File.WriteAllBytes(write, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
            File.Move(write, path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public static void Set(string instanceId, string password, string? path = null)
    {
        // Set reads the whole map, replaces or adds one entry and writes everything back.
        var map = LoadOrReset(path);
        map[instanceId] = password;
        Save(map, path);
    }

    public static void Remove(string instanceId, string? path = null)
    {
        var map = LoadOrReset(path);
        // Nothing is written when the Id was not present.
        if (map.Remove(instanceId)) Save(map, path);
    }

    private static Dictionary<string, string> LoadOrReset(string? path)
    {
        path ??= Paths.CredentialFile;
        // Only decryption and JSON failures are caught here; a read IOException still reaches the
        // caller.
        try { return Load(path); }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // If the move itself fails with IOException, the empty map is still returned.
            try { File.Move(path, path + ".damaged", overwrite: true); } catch (IOException) { }
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static string? TryGet(string instanceId, out string? error, string? path = null)
    {
        error = null;
        try
        {
            // An empty stored password counts as none.
            if (Load(path).TryGetValue(instanceId, out var p) && p.Length > 0) return p;
            error = "No SQL password is stored for this instance. Edit the instance and enter it.";
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            // Only these four exception types become a message; any other type propagates.
            error = "The stored passwords could not be read (they belong to another Windows user or computer). Edit the instance and enter the password again.";
        }
        return null;
    }
}
