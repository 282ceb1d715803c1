using System.Diagnostics;
using System.Net.Sockets;
using FakeDevice;
using SwitchKeep.Cli;

namespace SwitchKeep.Tests;

/// <summary>
/// The fake network devices of stubs/FakeDevice for tests, and the command line run in this process against
/// them. Typical use: <c>FakeDevices.FreshData(); using var sw = FakeDevices.Telnet("aruba");
/// await sw.AddAsync("sw1"); var (code, text) = await FakeDevices.Cli("backup", "--all");</c>
/// </summary>
public static class FakeDevices
{
    /// <summary>The environment variable <see cref="TestDevice.AddAsync"/> passes to <c>add --password-env</c>.</summary>
    public const string PasswordVariable = "FAKE_DEVICE_PASSWORD";

    // What stubs/start-ssh-device.sh sets up.
    private const int SshPort = 2222;
    private const string SshDir = "/var/lib/switchkeep-fakedevice/";
    private static readonly Lazy<bool> SshStarted = new(StartSsh);

    /// <summary>Points SWITCHKEEP_DATA at a new empty temporary folder, and returns the folder.</summary>
    public static string FreshData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "switchkeep-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("SWITCHKEEP_DATA", dir);
        return dir;
    }

    /// <summary>Runs the command line in this process; returns its exit code and all it printed (output and errors).</summary>
    public static async Task<(int Code, string Text)> Cli(params string[] args)
    {
        var text = new StringWriter();
        var code = await CliApp.RunAsync(args, text, text);
        return (code, text.ToString());
    }

    /// <summary>
    /// A fake device (cisco, aruba or fortinet) serving Telnet on a free local port, answering from a new
    /// temporary configuration file; with <paramref name="enablePassword"/> a Cisco starts at '>'. Dispose stops it.
    /// </summary>
    public static TestDevice Telnet(string vendor = "cisco", string? enablePassword = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "fake-device-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var options = new DeviceOptions
        {
            Vendor = vendor,
            ConfigFile = Path.Combine(dir, "config.txt"),
            AuditFile = Path.Combine(dir, "audit.txt"),
            EnablePassword = enablePassword,
        };
        var server = new TelnetServer(options);
        return new TestDevice(vendor, "telnet", server.Port, options.User, options.Password, options.ConfigFile, options.AuditFile, server);
    }

    /// <summary>
    /// The SSH fake device (a Cisco at its '#' prompt) of stubs/start-ssh-device.sh, which is run first when
    /// nothing answers on its port (as root). Its configuration file is reset to the default text.
    /// </summary>
    public static TestDevice Ssh()
    {
        _ = SshStarted.Value;
        return new TestDevice("cisco", "ssh", SshPort, "fakedevice", "fake-device-pw", SshDir + "config.txt", SshDir + "audit.txt", null);
    }

    /// <summary>Runs a system command such as chattr or mount (the tests run as root), failing on a non-zero exit.</summary>
    public static void RunCommand(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true })!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments} failed: {errors}");
    }

    private static bool StartSsh()
    {
        try
        {
            using (new TcpClient("127.0.0.1", SshPort))
                return true;
        }
        catch (SocketException) { }
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "start-ssh-device.sh")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("stubs/start-ssh-device.sh not found above the test folder.");
        var start = new ProcessStartInfo("bash", Path.Combine(dir, "stubs", "start-ssh-device.sh"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var script = Process.Start(start)!;
        var output = script.StandardOutput.ReadToEndAsync();
        var errors = script.StandardError.ReadToEnd();
        script.WaitForExit();
        return script.ExitCode == 0 ? true : throw new InvalidOperationException("start-ssh-device.sh failed: " + output.Result + errors);
    }
}

/// <summary>A running fake device: how to reach it and the files it answers from.</summary>
public sealed class TestDevice : IDisposable
{
    /// <summary>Written to the configuration file when the device is handed out: enough lines for the pager.</summary>
    public static readonly string DefaultConfig = "hostname fake-device\n!\n"
        + string.Concat(Enumerable.Range(1, 12).Select(i => $"interface port{i}\n description port {i}\n!\n")) + "end\n";

    private readonly IDisposable? _server;

    public string Vendor { get; }
    public string Protocol { get; }
    public int Port { get; }
    public string User { get; }
    public string Password { get; }

    /// <summary>Read again on every configuration command: change it to change the device.</summary>
    public string ConfigFile { get; }

    /// <summary>The lines the audit command answers with.</summary>
    public string AuditFile { get; }

    internal TestDevice(string vendor, string protocol, int port, string user, string password, string configFile, string auditFile, IDisposable? server)
    {
        (Vendor, Protocol, Port, User, Password, ConfigFile, AuditFile, _server) = (vendor, protocol, port, user, password, configFile, auditFile, server);
        File.WriteAllText(configFile, DefaultConfig);
        File.WriteAllText(auditFile, "");
    }

    /// <summary>Adds the device under <paramref name="name"/> with <c>switchkeep-cli add</c>, plus any further options.</summary>
    public Task<(int Code, string Text)> AddAsync(string name, params string[] more)
    {
        Environment.SetEnvironmentVariable(FakeDevices.PasswordVariable, Password);
        return FakeDevices.Cli(["add", "--name", name, "--host", "127.0.0.1", "--port", Port.ToString(), "--vendor", Vendor,
            "--protocol", Protocol, "--user", User, "--password-env", FakeDevices.PasswordVariable, .. more]);
    }

    public void Dispose() => _server?.Dispose();
}
