using SwitchKeep.Cli;
using Xunit;

namespace SwitchKeep.Tests;

/// <summary>The licence commands, and the free and paid editions' rules.</summary>
public class LicenseTests
{
    public LicenseTests() =>
        Environment.SetEnvironmentVariable("SWITCHKEEP_DATA", Directory.CreateTempSubdirectory("sk-license-").FullName);

    private static async Task<(int Code, string Output, string Error)> Cli(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var code = await CliApp.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task LicenseCommandsStayOnTheFreeEdition()
    {
        var status = await Cli("license", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("Free edition: manual backup of 3 devices", status.Output);

        var trial = await Cli("license", "trial", "a@example.org");
        Assert.Equal(2, trial.Code);
        Assert.Contains("refused the trial", trial.Error);

        var activate = await Cli("license", "activate", "KEY", "a@example.org");
        Assert.Equal(2, activate.Code);
        Assert.Contains("refused to activate", activate.Error);
        Assert.Contains("Free edition", (await Cli("license", "status")).Output);

        var other = await Cli("license", "foo");
        Assert.Equal(2, other.Code);
        Assert.Contains("Use: license status", other.Error);
    }
}
