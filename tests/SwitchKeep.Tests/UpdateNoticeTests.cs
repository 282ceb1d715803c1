/*
 * Tests the update-notice model against a local HTTP server that serves files from a stubs folder
 * found above the test binaries. The constructor points the data directory at a new temp folder
 * and the update URL at that server through environment variables, and Dispose clears them.
 * Because choices are saved there, a new model made with ForProduct sees them, as after a restart.
 * Other tests build the model directly with a delegate that returns the licence's update-period
 * end or null, which decides between new-version and reminder notices. The last test checks how
 * links are found in notice text.
 */
using SwitchKeep.Core.Updates;
using Xunit;

namespace SwitchKeep.Tests;

public class UpdateNoticeTests : IDisposable
{
    // The Ratchet stand-in's files, served as its static web server serves them.
    private static readonly string Stub = Path.Combine(FindUp("stubs"), "Ratchet");
    /// <summary>
    /// Maps each request path to a file under Stub by dropping the leading slash, and records each
    /// request for the asserts.
    /// </summary>
    private readonly LocalHttp _ratchet = new(path => File.ReadAllText(Path.Combine(Stub, path.TrimStart('/'))));
    /// <summary>
    /// A newer release flagged AddToRatchet, reused by the notice tests.
    /// </summary>
    private static readonly UpdateCheckResult Newer = new() { Version = "1.1.0", ReleasedUtc = new DateTime(2026, 6, 1), AddToRatchet = true };

    public UpdateNoticeTests()
    {
        // A unique temp folder for each test instance keeps saved choices from leaking between
        // tests.
        Environment.SetEnvironmentVariable("SWITCHKEEP_DATA", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sk-upd-" + Guid.NewGuid().ToString("N"))).FullName);
        Environment.SetEnvironmentVariable("SWITCHKEEP_RATCHET_URL", _ratchet.Url);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SWITCHKEEP_RATCHET_URL", null);
        // Cleared because PolicyAsksNothing sets it, and if left set it would turn off checks in
        // later tests.
        Environment.SetEnvironmentVariable("SWITCHKEEP_DISABLE_UPDATE_CHECKS", null);
        _ratchet.Dispose();
    }

    private static string FindUp(string name)
    {
        // Walks up the parent folders from the test binaries and returns the first child folder
        // with that name.
        for (var dir = AppContext.BaseDirectory; ; dir = Path.GetDirectoryName(dir)!)
            if (Directory.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
    }

    [Fact]
    public async Task NoticeOfNewerVersionAndChoicesLastAcrossRestart()
    {
        var model = UpdateNoticeModel.ForProduct("1.0.0");
        var result = await model.CheckAsync(CancellationToken.None);

        var notice = Assert.Single(model.NoticesFor(result));
        Assert.Equal(UpdateNoticeKind.NewVersion, notice.Kind);
        Assert.Contains("1.1.0", notice.Text);
        Assert.Single(UpdateNoticeModel.LinksIn(notice.Text));
        Assert.NotNull(notice.ReleaseNotesUrl);
        // The check makes exactly one request and sends the current version as a query.
        Assert.Equal("/check?version=1.0.0", Assert.Single(_ratchet.Requests).Url);

        model.SkipVersion(notice);
        // A fresh model for the same version reads back the skipped version, which shows the
        // choice is saved.
        Assert.Empty(UpdateNoticeModel.ForProduct("1.0.0").NoticesFor(result));

        model.SetMessages(false);
        Assert.True(UpdateNoticeModel.ForProduct("1.0.0").MessagesOff);
        Assert.Null(await UpdateNoticeModel.ForProduct("1.0.0").CheckAsync(CancellationToken.None));
        model.SetMessages(true);
        Assert.False(UpdateNoticeModel.ForProduct("1.0.0").MessagesOff);
    }

    [Fact]
    public async Task PolicyAsksNothing()
    {
        // With this policy variable set, CheckAsync returns null and the server receives no
        // request.
        Environment.SetEnvironmentVariable("SWITCHKEEP_DISABLE_UPDATE_CHECKS", "1");
        Assert.Null(await UpdateNoticeModel.ForProduct("1.0.0").CheckAsync(CancellationToken.None));
        Assert.Empty(_ratchet.Requests);
    }

    [Fact]
    public async Task AddToRatchetIsRefused()
    {
        var (added, message) = await UpdateNoticeModel.ForProduct("1.0.0").AddToRatchetAsync(CancellationToken.None);
        Assert.False(added);
        Assert.Contains("did not take", message);
    }

    [Fact]
    public void WhichNoticeForWhichAnswerAndChoice()
    {
        // No update-period end, so a newer version gives a NewVersion notice, and an equal or
        // older version gives none.
        var covered = new UpdateNoticeModel("1.0.0", () => null);
        Assert.Empty(covered.NoticesFor(null));
        Assert.Empty(covered.NoticesFor(new UpdateCheckResult { Version = "1.0.0" }));
        Assert.Empty(covered.NoticesFor(new UpdateCheckResult { Version = "0.9.5" }));
        var notice = Assert.Single(covered.NoticesFor(Newer));
        Assert.Equal(UpdateNoticeKind.NewVersion, notice.Kind);
        // Skip this version hides that version only.
        covered.SkipVersion(notice);
        Assert.Empty(covered.NoticesFor(Newer));
        Assert.Single(covered.NoticesFor(new UpdateCheckResult { Version = "1.2.0" }));

        // The licence's update period ended before the newer version came out.
        var ended = new UpdateNoticeModel("1.0.0", () => new DateTime(2026, 1, 1));
        var again = new UpdateNoticeModel("1.0.0", () => new DateTime(2026, 1, 1));
        var reminder = Assert.Single(ended.NoticesFor(Newer));
        Assert.Equal(UpdateNoticeKind.Ratchet, reminder.Kind);
        Assert.True(reminder.OfferAddToRatchet);
        ended.ReminderShown();
        Assert.Empty(ended.NoticesFor(Newer));
        again.DontShowReminderAgain();
        Assert.Empty(again.NoticesFor(new UpdateCheckResult { Version = "1.2.0", ReleasedUtc = DateTime.UtcNow }));

        // Don't show update messages hides the notices.
        again.SetMessages(false);
        // SetMessages(false) is saved, so even a new model with no period end shows no notice.
        Assert.Empty(new UpdateNoticeModel("1.0.0", () => null).NoticesFor(Newer));
    }

    [Fact]
    public void LinksAndWebLinks()
    {
        var text = "Get it at https://a.example/get. Notes (http://b.example/n), not ftp://c.example/x";
        // Each tuple is start, length and URL: "Get it at " is 10 characters and the first URL is
        // 21, ending at 31. The following ". Notes (" puts the second URL at 40. A trailing period
        // or closing parenthesis is left out, and ftp is not matched.
        Assert.Equal(
            [(10, 21, "https://a.example/get"), (40, 18, "http://b.example/n")],
            UpdateNoticeModel.LinksIn(text).ToList());
        Assert.True(UpdateNoticeModel.IsWebLink("https://a.example/"));
        // Only absolute http or https URLs count, so null, empty, other schemes and text without a
        // scheme are all rejected.
        foreach (var bad in new[] { null, "", "javascript:alert(1)", "file:///etc/passwd", "a.example/x" })
            Assert.False(UpdateNoticeModel.IsWebLink(bad));
    }
}
