using netDumbster.smtp;
using SwitchKeep.Core;
using SwitchKeep.Core.Backup;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;
using Xunit;

namespace SwitchKeep.Tests;

/// <summary>
/// The jobs of the configuration text over histories made by real backups from the fake devices. Histories of
/// more than one version are paid: the tests make them behind the licence check, handing keepHistory true themselves.
/// </summary>
public class ConfigTextJobTests
{
    private const string Cisco1 = "hostname fake-sw1\n!\nenable secret 5 $1$mERr$hx5rVt7rPNoS4wqbXKX7m0\n!\ninterface Gi0/1\n description users\n!\ninterface Gi0/2\n shutdown\n!\nsnmp-server community Publ1c RO\nend\n";
    private const string Cisco2 = "hostname fake-sw1\n!\nenable secret 5 $1$mERr$hx5rVt7rPNoS4wqbXKX7m0\n!\ninterface Gi0/1\n description printers\n!\ninterface Gi0/2\n shutdown\n!\nsnmp-server community N3wC0mm RO\nend\n";

    /// <summary>A fake device added as "sw1" and backed up once for each configuration given.</summary>
    private static async Task<(TestDevice Fake, DeviceConfig Device, ConfigStore Store, List<BackupOutcome> Outcomes)> History(string vendor, params string[] configs)
    {
        FakeDevices.FreshData();
        var fake = FakeDevices.Telnet(vendor);
        Assert.Equal(0, (await fake.AddAsync("sw1")).Code);
        var device = SettingsStore.Load().Devices.Single();
        var store = new ConfigStore(Paths.ConfigDir);
        var service = new BackupService(store, new DefaultChannelFactory(), key => CredentialStore.TryGet(key, out _));
        var outcomes = new List<BackupOutcome>();
        foreach (var config in configs)
        {
            File.WriteAllText(fake.ConfigFile, config);
            outcomes.Add(await service.BackupAsync(device, keepHistory: true, CancellationToken.None));
        }
        return (fake, device, store, outcomes);
    }

    [Fact]
    public async Task VersionsShowAndDiffMaskSecretsUnlessAsked()
    {
        var (fake, _, _, _) = await History("cisco", Cisco1, Cisco2);
        using var running = fake;
        var (code, versions) = await FakeDevices.Cli("versions", "--device", "sw1");
        Assert.Equal(0, code);
        var ids = versions.Split('\n').Where(l => l.Length > 0).Select(l => l.Split(' ')[0]).ToList();
        Assert.Equal(2, ids.Count);

        var (_, shown) = await FakeDevices.Cli("show", "--device", "sw1");
        Assert.Contains("enable secret 5 <hidden>\n", shown);
        Assert.DoesNotContain("N3wC0mm", shown);
        Assert.Contains("snmp-server community N3wC0mm RO", (await FakeDevices.Cli("show", "--device", "sw1", "--version", ids[0], "--show-secrets")).Text);

        var (diffCode, diff) = await FakeDevices.Cli("diff", "--device", "sw1");
        Assert.Equal(0, diffCode);
        Assert.Contains("2 added, 2 removed", diff);
        Assert.Contains("@@ -3,10 +3,10 @@\n enable secret 5 <hidden>\n !\n interface Gi0/1\n- description users\n+ description printers\n", diff);
        Assert.Contains("-snmp-server community <hidden> RO\n+snmp-server community <hidden> RO\n", diff);
        // Backwards and unmasked.
        var back = (await FakeDevices.Cli("diff", "--device", "sw1", "--from", ids[0], "--to", ids[1], "--show-secrets")).Text;
        Assert.Contains("-snmp-server community N3wC0mm RO\n+snmp-server community Publ1c RO\n", back);
    }

    [Fact]
    public async Task SearchFindsLinesWithSecretsMaskedBehindTheLicence()
    {
        var (fake, device, store, _) = await History("cisco", Cisco1);
        using var running = fake;
        // The free edition: a bad pattern is still explained, the search itself needs a licence.
        var (badCode, bad) = await FakeDevices.Cli("search", "--regex", "community (");
        Assert.Equal(2, badCode);
        Assert.Contains("not a valid regular expression", bad);
        var (freeCode, free) = await FakeDevices.Cli("search", "community");
        Assert.Equal((2, true), (freeCode, free.Contains("needs a license")));

        var hit = Assert.Single(ConfigSearch.Search(store, [device], "COMMUNITY", regex: false));
        Assert.Equal((11, "snmp-server community <hidden> RO"), (hit.LineNo, hit.Text));
        var hits = ConfigSearch.Search(store, [device], @"^interface Gi0/\d$", regex: true);
        Assert.Equal([5, 8], hits.Select(h => h.LineNo));
    }

    [Fact]
    public async Task AChangeOnlyInDroppedLinesIsNoChange()
    {
        FakeDevices.FreshData();
        using var fake = FakeDevices.Telnet("cisco");
        await fake.AddAsync("sw1");
        string Capture(int bytes, string at) => $"Building configuration...\n\nCurrent configuration : {bytes} bytes\n!\n! Last configuration change at {at} by jdoe\n! NVRAM config last updated at {at} by jdoe\n!\nntp clock-period {bytes * 7}\n" + Cisco1;
        File.WriteAllText(fake.ConfigFile, Capture(1200, "10:15:32 UTC Mon Mar 4 2024"));
        Assert.Equal(0, (await FakeDevices.Cli("backup", "--device", "sw1")).Code);
        File.WriteAllText(fake.ConfigFile, Capture(1201, "08:00:00 UTC Tue Mar 5 2024"));
        var (code, text) = await FakeDevices.Cli("backup", "--device", "sw1");
        Assert.Equal(0, code);
        Assert.Contains("No change.", text);
        var (_, versions) = await FakeDevices.Cli("versions", "--device", "sw1");
        Assert.Single(versions.Split('\n'), l => l.Length > 0);
        Assert.Contains("changed by jdoe", versions);
    }

    [Fact]
    public async Task AlertMailCarriesTheMaskedDiffAndAFailedSendGoesOutDelayedNextTime()
    {
        var (fake, _, _, outcomes) = await History("cisco", Cisco1, Cisco2);
        using var running = fake;
        var failed = await new BackupService(new ConfigStore(Paths.ConfigDir), new DefaultChannelFactory(), _ => null)
            .BackupAsync(new DeviceConfig { Name = "sw9", Host = "127.0.0.1", Port = fake.Port }, true, CancellationToken.None);
        var run = new List<BackupOutcome> { outcomes[1], failed };
        var pending = new PendingAlerts(Paths.PendingAlertsFile);
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        var settings = new AlertSettings { SmtpHost = "127.0.0.1", SmtpPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port, SmtpSsl = false, From = "switchkeep@example.com", To = "noc@example.com" };

        // No mail server listens there: the alert is kept.
        Assert.Contains("could not be sent", await Alerts.SendAsync(new SmtpMailSender(), settings, null, run, CancellationToken.None, pending));
        Assert.Single(pending.Load());

        using var smtp = SimpleSmtpServer.Start();
        settings.SmtpPort = smtp.Configuration.Port;
        Assert.Null(await Alerts.SendAsync(new SmtpMailSender(), settings, null, run, CancellationToken.None, pending));
        Assert.Equal(2, smtp.ReceivedEmailCount);
        const string Subject = "SwitchKeep: 1 device(s) changed, 1 backup(s) failed";
        var mails = smtp.ReceivedEmail.ToDictionary(m => m.Headers["Subject"], m => m.MessageParts[0].BodyData);
        Assert.Contains("[delayed] " + Subject, mails.Keys);
        var body = mails[Subject];
        Assert.Contains("== sw1 (127.0.0.1) changed ==", body);
        Assert.Contains("+snmp-server community <hidden> RO", body);
        Assert.DoesNotContain("N3wC0mm", body);
        Assert.Contains("== sw9 (127.0.0.1) backup FAILED ==", body);
        Assert.Empty(pending.Load());
    }

    [Fact]
    public async Task RestoreTextAndChangeReportOfTheHistoryTab()
    {
        const string Forti1 = "#config-version=FGT60F-7.2.5-FW-build1517-230606:opmode=0:vdom=0:user=admin\n#conf_file_ver=1\nconfig system global\n    set hostname \"fake-fw1\"\nend\nconfig user local\n    edit \"bob\"\n        set passwd ENC oldsecret\n    next\nend\n";
        var forti2 = Forti1.Replace("user=admin", "user=jdoe").Replace("oldsecret", "newsecret").Replace("    next\nend", "    next\n    edit \"eve\"\n        set passwd ENC evesecret\n    next\nend");
        var (fake, device, store, outcomes) = await History("fortinet", Forti1, forti2);
        using var running = fake;
        var (v1, v2) = (outcomes[0].Version!, outcomes[1].Version!);

        var restore = RestoreText.Build(device, "yesterday", store.Read(device.Id, v1.Id), store.Read(device.Id, v2.Id));
        Assert.StartsWith("# Restore text for sw1 (127.0.0.1)", restore);
        Assert.EndsWith("config user local\n    edit \"bob\"\n        set passwd ENC oldsecret\n    next\n    delete \"eve\"\nend\n", restore);

        var report = ChangeReport.Build(device, v1, v2, ConfigDiff.Compute(store.Read(device.Id, v1.Id), store.Read(device.Id, v2.Id)), DateTime.Now);
        Assert.Contains("<td>4 added, 1 removed</td>", report);
        Assert.Contains("<td>jdoe</td>", report);
        Assert.Contains("<span class=\"a\">+     edit &quot;eve&quot;</span>", report);
        Assert.Contains("<span class=\"r\">-         set passwd ENC &lt;hidden&gt;</span>", report);
        Assert.DoesNotContain("secret<", report);
    }
}
