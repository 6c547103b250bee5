using Microsoft.Win32;
using SQLBulwark.Core.Updates;
using Xunit;

namespace SQLBulwark.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly TempData _data = new();
    /// <summary>
    /// The script gets the port, the latest version, the release-notes link and the message text as
    /// arguments.
    /// </summary>
    private readonly StandIn _service = new("python3",
        $"\"{StandIn.Repo("stubs/Ratchet/ratchet_service.py")}\" {{port}} 9.1.0 https://vendor.example/notes/9.1 \"SQLBulwark 9.1.0 is out: https://vendor.example/notes/9.1\"",
        "listening");

    public UpdateTests() => Environment.SetEnvironmentVariable(UpdateNoticeModel.UrlVariable, $"http://127.0.0.1:{_service.Port}/latest");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UpdateNoticeModel.UrlVariable, null);
        _service.Dispose();
        _data.Dispose();
    }

    private static async Task<List<UpdateNotice>> NoticesAsync(UpdateNoticeModel model) =>
        model.NoticesFor(await model.CheckAsync()).Where(n => n.Kind == UpdateNoticeKind.NewVersion).ToList();

    [Fact]
    public async Task ANewerVersionGivesANoticeUntilSkippedOrMessagesAreOff()
    {
        // 1.0.0 is older than 9.1.0 and gets a notice. The same version gets none.
        var model = UpdateNoticeModel.ForProduct("1.0.0");
        var notice = Assert.Single(await NoticesAsync(model));
        Assert.Equal("https://vendor.example/notes/9.1", notice.ReleaseNotesUrl);
        Assert.Empty(await NoticesAsync(UpdateNoticeModel.ForProduct("9.1.0")));

        // A fresh model still hides the skipped version, so the skip is stored, not held in this
        // instance.
        model.SkipVersion(notice);
        Assert.Empty(await NoticesAsync(UpdateNoticeModel.ForProduct("1.0.0")));

        var fresh = UpdateNoticeModel.ForProduct("1.0.0");
        // With messages off, no notices of any kind are given.
        fresh.SetMessages(false);
        Assert.True(fresh.MessagesOff);
        Assert.Empty(fresh.NoticesFor(await fresh.CheckAsync()));
    }

    [Fact]
    public async Task ThePolicyTurnsTheCheckOff()
    {
        // The policy value sits under HKCU, and the check then returns no version. The key is
        // deleted in finally so later tests check again.
        using (var key = Registry.CurrentUser.CreateSubKey(UpdateNoticeModel.PolicyKey)) key.SetValue("DisableUpdateChecks", 1);
        try
        {
            Assert.Null((await UpdateNoticeModel.ForProduct("1.0.0").CheckAsync()).Version);
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(UpdateNoticeModel.PolicyKey); }
    }

    [Fact]
    public async Task AServiceThatFailsGivesNoNoticeAndNoException()
    {
        // Nothing listens on loopback port 1. The check must swallow the failure and give no
        // notice.
        Environment.SetEnvironmentVariable(UpdateNoticeModel.UrlVariable, "http://127.0.0.1:1/latest");
        Assert.Empty(await NoticesAsync(UpdateNoticeModel.ForProduct("1.0.0")));
    }

    [Fact]
    public void OnlyWebLinksAreFoundAndOpened()
    {
        // The trailing period is not part of the link. The file: URL and the relative path are not
        // treated as links.
        var text = "Notes: https://vendor.example/n?v=2. Not file:///etc/passwd or /relative/link.";
        var (start, length, url) = Assert.Single(UpdateNoticeModel.LinksIn(text));
        Assert.Equal(("https://vendor.example/n?v=2", "https://vendor.example/n?v=2"), (text.Substring(start, length), url));
        Assert.False(UpdateNoticeModel.IsWebLink("file:///etc/passwd"));
        Assert.False(UpdateNoticeModel.IsWebLink("/relative/link"));
        Assert.True(UpdateNoticeModel.IsWebLink("http://vendor.example/"));
    }
}
