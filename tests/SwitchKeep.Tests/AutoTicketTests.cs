using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Serilog;
using SwitchKeep.Core.Logging;
using Xunit;

namespace SwitchKeep.Tests;

public class AutoTicketTests : IDisposable
{
    private readonly string _data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sk-ticket-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly LocalHttp _ticket = new(_ => "");

    public AutoTicketTests()
    {
        Environment.SetEnvironmentVariable("SWITCHKEEP_DATA", _data);
        Environment.SetEnvironmentVariable("SWITCHKEEP_AUTOTICKET_URL", _ticket.Url + "report");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SWITCHKEEP_AUTOTICKET_URL", null);
        _ticket.Dispose();
    }

    /// <summary>Runs the real command line under Mono, with this test's data folder and AutoTicket address.</summary>
    private static (int Code, string Output, string Error) Cli(string args)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "switchkeep-cli.exe") + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.EnvironmentVariables["SK_PW"] = "device-pass";
        using var p = Process.Start(start)!;
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, error.Result);
    }

    private string LogText() => string.Concat(Directory.GetFiles(Path.Combine(_data, "Logs")).Select(File.ReadAllText));

    [Fact]
    public void UnexpectedBackupErrorIsLoggedAndReported()
    {
        // The Telnet connection succeeds (the kernel accepts it); the unknown vendor then fails.
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        try
        {
            var port = ((IPEndPoint)device.LocalEndpoint).Port;
            Assert.Equal(0, Cli($"add --name core-1 --host 127.0.0.1 --vendor cisco --protocol telnet --port {port} --user admin --password-env SK_PW").Code);
            var settings = Path.Combine(_data, "settings.json");
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"CiscoIos\"", "7"));

            var (code, output, _) = Cli("backup --device core-1");

            Assert.Equal(3, code);
            Assert.Matches(@"(?s)Failed +Unexpected error: .* \(reported to SOLMEVIO\)\.", output);
            Assert.Contains("Backup.Unexpected failed", LogText());
            Assert.Contains(_ticket.Requests, r => r.Body.Contains("SwitchKeep_Cli") && r.Body.Contains("VendorProfile.For"));
        }
        finally { device.Stop(); }
    }

    [Fact]
    public void LastResortMessageIsLoggedAndReported()
    {
        // A hand-edited device without a host breaks the device lookup.
        File.WriteAllText(Path.Combine(_data, "settings.json"), """{ "Devices": [ { "Name": "a", "Host": null } ] }""");

        var (code, _, error) = Cli("versions --device b");

        Assert.Equal(2, code);
        Assert.Contains("SwitchKeep stopped because of an unexpected error. It has been reported to SOLMEVIO.", error);
        Assert.Contains("CLI.Command failed", LogText());
        Assert.Contains(_ticket.Requests, r => r.Body.Contains("CLI.Command failed"));
    }

    [Fact]
    public void ReportsErrorsOnlyAndMasksThem()
    {
        using (var log = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration(), "T", "1.0.0").CreateLogger())
        {
            log.Warning("warning-not-sent");
            log.Error(new InvalidOperationException(@"login password=hunter2 secret: s3cr3t for bob@example.org in C:\Users\alice\x.txt and /home/alice/y"),
                "Mail to {To} failed", "carol@example.org");
        }

        var report = Assert.Single(_ticket.Requests).Body;
        Assert.Contains("InvalidOperationException", report);
        Assert.Contains("password=***", report);
        foreach (var hidden in new[] { "hunter2", "s3cr3t", "bob@", "carol@", "alice" })
            Assert.DoesNotContain(hidden, report);
    }
}

/// <summary>A web server on this machine for one test: answers each request with answer(path) and keeps what came.</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentQueue<(string Url, string Body)> Requests { get; } = new();
    public string Url { get; }

    public LocalHttp(Func<string, string> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var c = await _listener.GetContextAsync();
                Requests.Enqueue((c.Request.RawUrl, new StreamReader(c.Request.InputStream).ReadToEnd()));
                var bytes = Encoding.UTF8.GetBytes(answer(c.Request.Url.AbsolutePath));
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
