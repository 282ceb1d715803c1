/*
 * Tests the licence commands through the command line, and the backup limits of the free and paid
 * editions, against fake telnet devices. Each test starts from freshly reset data and adds devices
 * through AddDevices. Change edits a device's config file so the next backup differs. Backups run
 * either through the command line or through a BackupRunner built with explicit paid-edition
 * delegates. Devices made by a test are kept so that Dispose can release them afterwards.
 */
using netDumbster.smtp;
using SwitchKeep.Core.Backup;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;
using SwitchKeep.Core.Licensing;
using Xunit;

namespace SwitchKeep.Tests;

/// <summary>The licence commands, and the free and paid editions' rules.</summary>
public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// Holds every fake device in the order added, so index 0 is sw1, which Change relies on.
    /// </summary>
    private readonly List<TestDevice> _devices = [];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from reset data.
    /// </summary>
    public LicenseTests() => FakeDevices.FreshData();

    public void Dispose() => _devices.ForEach(d => d.Dispose());

    // Devices sw1..swN added with the command line.
    private async Task AddDevices(int count)
    {
        for (var i = 1; i <= count; i++)
        {
            _devices.Add(FakeDevices.Telnet());
            // Each add must exit with code 0, so a failed add stops the test here rather than in a
            // later backup assert.
            Assert.Equal(0, (await _devices[^1].AddAsync("sw" + i)).Code);
        }
    }

    /// <summary>
    /// Appending a line changes the device's config, so the next backup sees a new version.
    /// </summary>
    private void Change(int device, string text) => File.AppendAllText(_devices[device].ConfigFile, text + "\n");

    [Fact]
    public async Task LicenseCommandsStayOnTheFreeEdition()
    {
        var status = await FakeDevices.Cli("license", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("Free edition: manual backup of 3 devices", status.Text);

        var trial = await FakeDevices.Cli("license", "trial", "a@example.org");
        // Trial and activate both exit with 2, and the status check after them shows the edition
        // is still free.
        Assert.Equal(2, trial.Code);
        Assert.Contains("refused the trial", trial.Text);

        var activate = await FakeDevices.Cli("license", "activate", "KEY", "a@example.org");
        Assert.Equal(2, activate.Code);
        Assert.Contains("refused to activate", activate.Text);
        Assert.Contains("Free edition", (await FakeDevices.Cli("license", "status")).Text);

        var other = await FakeDevices.Cli("license", "foo");
        Assert.Equal(2, other.Code);
        Assert.Contains("Use: license status", other.Text);
    }

    [Fact]
    public async Task FreeEditionBacksUpThreeDevicesNewestOnlyWithoutSearchOrMail()
    {
        await AddDevices(4);
        using var smtp = SimpleSmtpServer.Start();
        var settings = SettingsStore.Load();
        settings.Alerts = new AlertSettings { SmtpHost = "127.0.0.1", SmtpPort = smtp.Configuration.Port, SmtpSsl = false, From = "a@example.org", To = "b@example.org" };
        SettingsStore.Save(settings);

        var first = await FakeDevices.Cli("backup", "--all");
        // With four devices and a three-device limit, sw4 is skipped and the run exits with 4.
        Assert.Equal(4, first.Code);
        Assert.Contains("sw4                      Skipped   The free edition backs up 3 devices", first.Text);
        // A second backup of a changed sw1 would keep two copies if history were kept; the single
        // stored copy below shows that only the newest is kept.
        Change(0, "snmp-server location lab");
        Assert.Equal(4, (await FakeDevices.Cli("backup", "--all")).Code);

        Assert.Single(new ConfigStore(Paths.ConfigDir).List(settings.Devices[0].Id));
        Assert.Contains("needs a license", (await FakeDevices.Cli("search", "hostname")).Text);
        // Alerts point at the local SMTP server, so zero received mails shows that the free
        // edition sends none.
        Assert.Equal(0, smtp.ReceivedEmailCount);
    }

    [Fact]
    public async Task PaidEditionKeepsHistoryByRetentionAndPlanLimit()
    {
        await AddDevices(3);
        var settings = SettingsStore.Load();
        // The paid state is handed in here: the program itself never gets it.
        var runner = new BackupRunner(new BackupService(new ConfigStore(Paths.ConfigDir), new DefaultChannelFactory(),
            key => CredentialStore.TryGet(key, out _)), () => true, () => 2, () => new RetentionPolicy(RetentionMode.LastN, 2));
        List<BackupOutcome> outcomes = [];
        // Each of the three runs first changes sw1 so every backup differs. Retention LastN 2 then
        // leaves two stored copies, and with a plan limit of 2 the third device is skipped.
        for (var run = 0; run < 3; run++)
        {
            Change(0, "banner motd run" + run);
            outcomes = await runner.RunAsync(settings.Devices, null, CancellationToken.None);
        }
        Assert.Equal(2, new ConfigStore(Paths.ConfigDir).List(settings.Devices[0].Id).Count);
        Assert.Equal(BackupStatus.Skipped, outcomes[2].Status);
        // The expected message is built by DevicePlan.Problem from the plan limit, the device
        // count and the same flag, so the test does not hard-code the wording.
        Assert.Equal(DevicePlan.Problem(2, 3, true), outcomes[2].Message);

        // The first identical call returns the trial-ending text and the second returns null, so
        // the notice is shown only once.
        Assert.Equal(LicenseNotices.TrialEndingText(1), LicenseNotices.Next(settings, true, true, 1));
        Assert.Null(LicenseNotices.Next(settings, true, true, 1));
    }
}
