using SwitchKeep.Cli;
using SwitchKeep.Core.Backup;
using SwitchKeep.Core.Config;
using Xunit;

namespace SwitchKeep.Tests;

/// <summary>The command line's own jobs, through CliApp.RunAsync as Program runs it, each in a fresh data folder.</summary>
public sealed class CliTests : IDisposable
{
    private readonly string _data = FakeDevices.FreshData();

    public CliTests() => Environment.SetEnvironmentVariable("SK_TEST_PW", "secret");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SWITCHKEEP_DATA", null);
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    private static async Task<(int Code, string Out, string Err)> Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await CliApp.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    private static Task<(int Code, string Out, string Err)> Add(string name, params string[] more)
        => Run(["add", "--name", name, "--host", name + ".example", "--vendor", "cisco", "--user", "admin", "--password-env", "SK_TEST_PW", .. more]);

    [Fact]
    public async Task HelpUsageAndUnknownWords()
    {
        var help = await Run("help");
        Assert.Equal(0, help.Code);
        Assert.Contains("switchkeep-cli add", help.Out);
        Assert.Equal(2, (await Run()).Code);

        var unknown = await Run("frobnicate");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Unknown command 'frobnicate'.", unknown.Err);
        Assert.Contains("switchkeep-cli help", unknown.Err);

        var option = await Run("list", "--colour", "red");
        Assert.Equal(2, option.Code);
        Assert.Contains("Unknown option --colour.", option.Err);
    }

    [Fact]
    public async Task AddGivesEachDeviceTheNextFreeSlot()
    {
        var first = await Add("core-sw1");
        Assert.Equal(0, first.Code);
        Assert.Contains("Added core-sw1", first.Out);
        Assert.Contains("backup time 02:00", first.Out);
        Assert.Contains("backup time 02:05", (await Add("core-sw2")).Out);
        Assert.Contains("backup time 04:30", (await Add("core-sw3", "--time", "4:30")).Out);
        // The password went to the credential file, not into settings.json.
        Assert.DoesNotContain("secret", File.ReadAllText(Paths.SettingsFile));
        Assert.Equal("secret", CredentialStore.TryGet(SettingsStore.Load().Devices[0].Id, out _));
    }

    [Theory]
    [InlineData("--host", "", "--host is required.")]
    [InlineData("--password-env", "SK_TEST_UNSET", "SK_TEST_UNSET is empty or not set.")]
    [InlineData("--port", "70000", "--port must be a number from 1 to 65535")]
    [InlineData("--time", "25:00", "--time must be a time of day")]
    [InlineData("--day", "someday", "--day must be daily or a weekday")]
    public async Task AddRefusesBadInputAndSavesNothing(string option, string value, string said)
    {
        var args = new List<string> { "add", "--name", "sw1", "--vendor", "aruba", "--user", "admin" };
        if (option != "--host") args.AddRange(["--host", "10.0.0.1"]);
        if (option != "--password-env") args.AddRange(["--password-env", "SK_TEST_PW"]);
        if (value.Length > 0) args.AddRange([option, value]);

        var result = await Run([.. args]);

        Assert.Equal(2, result.Code);
        Assert.Contains(said, result.Err);
        Assert.False(File.Exists(Paths.SettingsFile));
        Assert.False(File.Exists(Paths.CredentialFile));
    }

    [Fact]
    public async Task AddRefusesANameThatExists()
    {
        await Add("core-sw1");
        var again = await Add("CORE-SW1");
        Assert.Equal(2, again.Code);
        Assert.Contains("already exists", again.Err);
        Assert.Single(SettingsStore.Load().Devices);
    }

    [Fact]
    public async Task SetAndSettingsChangeWhatListShows()
    {
        await Add("core-sw1");
        var set = await Run("set", "--device", "core-sw1", "--time", "03:15", "--day", "mon");
        Assert.Equal(0, set.Code);
        Assert.Contains("time: Mon 03:15", (await Run("list")).Out);

        Assert.Contains("keep all versions", (await Run("settings")).Out);
        Assert.Equal(0, (await Run("settings", "--retention", "last:5")).Code);
        Assert.Contains("keep the last 5 version(s)", (await Run("settings")).Out);
        var bad = await Run("settings", "--retention", "x");
        Assert.Equal(2, bad.Code);
        Assert.Contains("--retention must be", bad.Err);
        Assert.Equal("last:5", SettingsStore.Load().Retention);
    }

    [Fact]
    public async Task ListShowsTheLastResultAndRemoveKeepsOrDeletesHistory()
    {
        await Add("core-sw1");
        await Add("core-sw2");
        var store = new ConfigStore(Paths.ConfigDir);
        var ids = SettingsStore.Load().Devices.Select(d => d.Id).ToList();
        foreach (var id in ids)
        {
            store.Save(id, "hostname x\n", DateTime.UtcNow);
            store.SaveStatus(id, new DeviceStatus { LastResult = "First", LastSuccessUtc = DateTime.UtcNow });
        }

        var list = (await Run("list")).Out;
        Assert.Contains("core-sw1", list);
        Assert.Contains("core-sw2", list);
        Assert.Contains("First", list);
        Assert.Contains("versions: 1  time: 02:05", list);

        Assert.Equal(2, (await Run("remove", "--device", "core-sw1", "--delete-history", "--keep-history")).Code);
        var kept = await Run("remove", "--device", "core-sw1");
        Assert.Contains("kept in " + Path.Combine(Paths.ConfigDir, ids[0]), kept.Out);
        Assert.Single(store.List(ids[0]));
        var deleted = await Run("remove", "--device", "core-sw2", "--delete-history");
        Assert.Contains("history was deleted", deleted.Out);
        Assert.Empty(store.List(ids[1]));
        Assert.Contains("No devices yet", (await Run("list")).Out);
    }

    [Fact]
    public async Task ADataFolderThatIsAFileIsSaidPlainly()
    {
        Directory.Delete(_data);
        File.WriteAllText(_data, "not a folder");
        try
        {
            var result = await Add("core-sw1");
            Assert.Equal(2, result.Code);
            Assert.Contains("cannot read or write its data folder", result.Err);
        }
        finally
        {
            File.Delete(_data);
        }
    }
}
