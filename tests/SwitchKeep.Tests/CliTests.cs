using SwitchKeep.Cli;
using Xunit;

namespace SwitchKeep.Tests;

public class CliTests
{
    [Fact]
    public async Task HelpPrintsUsage()
    {
        var output = new StringWriter();
        var code = await CliApp.RunAsync(["help"], output, new StringWriter());
        Assert.Equal(0, code);
        Assert.Contains("switchkeep-cli add", output.ToString());
    }
}
