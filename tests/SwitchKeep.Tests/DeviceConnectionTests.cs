using System.Net;
using System.Net.Sockets;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;
using Xunit;
using static SwitchKeep.Tests.FakeDevices;

namespace SwitchKeep.Tests;

/// <summary>Backups over SSH and Telnet through the command line, against the fake devices of stubs/FakeDevice.</summary>
public class DeviceConnectionTests
{
    public DeviceConnectionTests() => FreshData();

    [Fact]
    public async Task FirstBackupOverSshAndTelnetIsSavedAndListed()
    {
        var ssh = Ssh();
        using var telnet = Telnet("aruba");
        await ssh.AddAsync("core");
        await telnet.AddAsync("edge");

        foreach (var name in new[] { "core", "edge" })
        {
            var (code, text) = await FakeDevices.Cli("backup", "--device", name);
            Assert.True(code == 0, text);
            Assert.Contains("First backup saved", text);
            Assert.Single((await FakeDevices.Cli("versions", "--device", name)).Text.Trim().Split('\n'));
        }
        var devices = SettingsStore.Load().Devices;
        Assert.NotEmpty(devices.Single(d => d.Name == "core").HostKeySha256);
        Assert.Empty(devices.Single(d => d.Name == "edge").HostKeySha256);
    }

    [Fact]
    public async Task ChangedConfigurationExitsTenThenZero()
    {
        using var fw = Telnet("fortinet");
        await fw.AddAsync("fw");
        Assert.Equal(0, (await FakeDevices.Cli("backup", "--all")).Code);

        File.AppendAllText(fw.ConfigFile, "config system dns\nend\n");
        var (code, text) = await FakeDevices.Cli("backup", "--all");
        Assert.Equal(10, code);
        Assert.Contains("Changed", text);
        Assert.Equal(0, (await FakeDevices.Cli("backup", "--all")).Code);
    }

    [Fact]
    public async Task AFolderThatRefusesWritesOrAFullDiskFailsOnlyThatDevice()
    {
        using var sw1 = Telnet();
        using var sw2 = Telnet();
        await sw1.AddAsync("sw1");
        await sw2.AddAsync("sw2");
        Assert.Equal(0, (await FakeDevices.Cli("backup", "--all")).Code);
        var folder = Path.Combine(Paths.ConfigDir, SettingsStore.Load().Devices[0].Id);

        async Task OnlySw1Fails(string change)
        {
            File.AppendAllText(sw1.ConfigFile, change);
            File.AppendAllText(sw2.ConfigFile, "vlan 10\n");
            // Outside the test's own context, so a save that never ends cannot hold up the time-out.
            var run = Task.Run(() => FakeDevices.Cli("backup", "--all"));
            Assert.True(await Task.WhenAny(run, Task.Delay(60_000)) == run, "The backup did not end.");
            var (code, text) = await run;
            Assert.True(code == 3, text);
            Assert.Contains("sw1                      Failed    The backup could not be saved to disk", text);
            Assert.Contains("sw2                      Changed", text);
        }

        // Root is refused only by an immutable folder.
        RunCommand("chattr", "+i " + folder);
        try { await OnlySw1Fails("vlan 20\n"); }
        finally { RunCommand("chattr", "-i " + folder); }

        // The disk fills while the new version is being written.
        RunCommand("mount", "-t tmpfs -o size=16k tmpfs " + folder);
        try { await OnlySw1Fails(string.Concat(Enumerable.Range(1, 2000).Select(i => $"interface vlan{i}\n description vlan {i}\n"))); }
        finally { RunCommand("umount", "-l " + folder); }
    }

    [Fact]
    public async Task PinnedHostKeyMustMatch()
    {
        await Ssh().AddAsync("core");
        Assert.Equal(0, (await FakeDevices.Cli("backup", "--device", "core")).Code);
        Assert.Equal(0, (await FakeDevices.Cli("backup", "--device", "core")).Code);

        var settings = SettingsStore.Load();
        settings.Devices[0].HostKeySha256 = "a-key-from-another-device";
        SettingsStore.Save(settings);
        var (code, text) = await FakeDevices.Cli("backup", "--device", "core");
        Assert.Equal(3, code);
        Assert.Contains("host key of 127.0.0.1 port 2222 has changed", text);
        Assert.Contains("Edit device > Forget host key", text);
    }

    [Fact]
    public async Task WrongPasswordAndClosedPortFail()
    {
        var ssh = Ssh();
        Environment.SetEnvironmentVariable("WRONG_PASSWORD", "not-" + ssh.Password);
        await FakeDevices.Cli("add", "--name", "core", "--host", "127.0.0.1", "--port", ssh.Port.ToString(), "--vendor", "cisco",
            "--user", ssh.User, "--password-env", "WRONG_PASSWORD");
        var gone = Telnet();
        gone.Dispose();
        await gone.AddAsync("gone");

        var (code, text) = await FakeDevices.Cli("backup", "--all");
        Assert.Equal(3, code);
        Assert.Contains("The login was refused (wrong user name or password) by 127.0.0.1 port 2222.", text);
        Assert.Contains($"The connection to 127.0.0.1 port {gone.Port} was refused", text);
    }

    [Fact]
    public async Task ScheduledBackupTakesOnlyDueDevices()
    {
        using var sw = Telnet();
        await sw.AddAsync("early", "--time", "00:00");
        await sw.AddAsync("late", "--time", "23:59");
        var (code, text) = await FakeDevices.Cli("backup");
        Assert.Equal(0, code);
        Assert.Contains("No device is due now.", text);

        // A day passes for the early device.
        var settings = SettingsStore.Load();
        settings.Devices.Single(d => d.Name == "early").LastBackupRunLocal = DateTime.Now.AddDays(-1);
        SettingsStore.Save(settings);
        Assert.Equal(0, (await FakeDevices.Cli("backup")).Code);
        var list = (await FakeDevices.Cli("list")).Text.Split('\n');
        Assert.Contains("First", list.Single(l => l.StartsWith("early")));
        Assert.Contains("never", list.Single(l => l.StartsWith("late")));
    }

    [Fact]
    public async Task CiscoEnableWithAndWithoutPassword()
    {
        using var sw = Telnet("cisco", enablePassword: "en-secret");
        Environment.SetEnvironmentVariable("ENABLE_PASSWORD", "en-secret");
        await sw.AddAsync("with", "--enable-password-env", "ENABLE_PASSWORD");
        await sw.AddAsync("without");

        var (code, text) = await FakeDevices.Cli("backup", "--device", "with");
        Assert.True(code == 0, text);
        (code, text) = await FakeDevices.Cli("backup", "--device", "without");
        Assert.Equal(3, code);
        Assert.Contains("The device asks for an enable password but none is stored.", text);
    }

    [Fact]
    public async Task TelnetNegotiationStaysOutOfTheText()
    {
        using var sw = Telnet();
        var device = new DeviceConfig { Host = "127.0.0.1", Port = sw.Port, Protocol = DeviceProtocol.Telnet };
        await using var channel = await new DefaultChannelFactory().OpenAsync(device, sw.Password, default);
        Assert.Equal("\r\nUser Access Verification\r\n\r\nUsername: ", await channel.ReceiveAsync(TimeSpan.FromSeconds(1), default));
        Assert.Null(channel.HostKeySha256);
    }

    [Fact]
    public async Task ClosedConnectionSaysSo()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var device = new DeviceConfig { Host = "127.0.0.1", Port = port, Protocol = DeviceProtocol.Telnet };
        await using var channel = await new DefaultChannelFactory().OpenAsync(device, "", default);
        listener.AcceptTcpClient().Close();
        listener.Stop();

        var e = await Assert.ThrowsAsync<DeviceException>(() => channel.ReceiveAsync(TimeSpan.FromSeconds(5), default));
        Assert.Equal($"The connection to 127.0.0.1 port {port} was closed by the device.", e.Message);
    }
}
