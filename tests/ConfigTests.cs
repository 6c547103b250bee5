/*
 * Checks SettingsStore and CredentialStore against their files: saved settings load back
 * unchanged, a settings file held open exclusively makes Load throw and is left as it was,
 * unparseable JSON is renamed with a .damaged suffix and yields empty settings, and an unreadable
 * password file gives an explanatory message without blocking later writes.
 */
using SQLBulwark.Core.Config;
using Xunit;

namespace SQLBulwark.Tests;

public class ConfigTests
{
    [Fact]
    public void SettingsRoundTripALockedFileIsKeptAndADamagedFileIsMovedAside()
    {
        using var data = new TempData();
        var settings = new AppSettings { ScanEveryHours = 6 };
        settings.Instances.Add(new InstanceConfig { Server = "db1,1433", Auth = AuthKind.Sql, User = "scan" });
        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();
        Assert.Equal((6, "db1,1433", AuthKind.Sql, settings.Instances[0].Id),
            (loaded.ScanEveryHours, loaded.Instances[0].Server, loaded.Instances[0].Auth, loaded.Instances[0].Id));

        // While the file is held with FileShare.None, Load must throw rather than fall back to
        // defaults; the next assert shows the file was kept, since its single instance still
        // loads.
        using (new FileStream(Paths.SettingsFile, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => SettingsStore.Load());
        Assert.Single(SettingsStore.Load().Instances);

        File.WriteAllText(Paths.SettingsFile, "{ not json");
        Assert.Empty(SettingsStore.Load().Instances);
        Assert.True(File.Exists(Paths.SettingsFile + ".damaged"));
    }

    [Fact]
    public void CredentialsSetGetRemoveAndAnUnreadableFile()
    {
        using var data = new TempData();
        CredentialStore.Set("A", "secret");
        // Set with "A" and TryGet with "a" must find the same password, and the file must not hold
        // it as plain text.
        Assert.Equal("secret", CredentialStore.TryGet("a", out _));
        Assert.DoesNotContain("secret", File.ReadAllText(Paths.CredentialFile));
        CredentialStore.Remove("A");
        Assert.Null(CredentialStore.TryGet("A", out var missing));
        Assert.StartsWith("No SQL password is stored", missing);

        // Four bytes that are no valid store must give null with a message, and Set must still
        // work afterwards.
        File.WriteAllBytes(Paths.CredentialFile, new byte[] { 1, 2, 3, 4 });
        Assert.Null(CredentialStore.TryGet("A", out var unreadable));
        Assert.StartsWith("The stored passwords could not be read", unreadable);
        CredentialStore.Set("B", "other");
        Assert.Equal("other", CredentialStore.TryGet("B", out _));
    }
}
