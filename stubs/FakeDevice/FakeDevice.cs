// Stand-in for a real network switch or firewall, so SwitchKeep can be run and tested without one. It is no
// device emulator: it answers only what SwitchKeep's ShellDriver and VendorProfile say to a Cisco IOS switch,
// an HP/Aruba switch or a FortiGate (login prompts, its prompt, the paging commands, the configuration and
// audit commands, exit/logout), and reads the configuration and the audit lines from text files again on
// every request, so they can be changed between backups.
//
//   FakeDevice.exe --telnet <port> --vendor cisco|aruba|fortinet --config <file> [--audit <file>]
//                  [--user admin] [--password secret] [--enable-password <password>]
//       serves Telnet on 127.0.0.1:<port> (0 picks a free port), with the vendor's login prompts.
//   FakeDevice.exe --vendor ... --config <file> [...]
//       one session on stdin/stdout, already logged in: the login command of an sshd
//       (stubs/start-ssh-device.sh sets that up).
// With --enable-password the Cisco device starts at its '>' prompt, where `enable` asks for that password.

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FakeDevice;

/// <summary>What the fake device is and where it reads its answers.</summary>
public sealed class DeviceOptions
{
    public string Vendor { get; set; } = "cisco";
    public string ConfigFile { get; set; } = "";
    public string? AuditFile { get; set; }
    public string User { get; set; } = "admin";
    public string Password { get; set; } = "secret";
    public string? EnablePassword { get; set; }
}

public static class Program
{
    public static int Main(string[] args)
    {
        var o = new DeviceOptions();
        int? telnetPort = null;
        for (var i = 0; i < args.Length; i += 2)
        {
            var v = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--telnet": telnetPort = int.Parse(v); break;
                case "--vendor": o.Vendor = v; break;
                case "--config": o.ConfigFile = v; break;
                case "--audit": o.AuditFile = v; break;
                case "--user": o.User = v; break;
                case "--password": o.Password = v; break;
                case "--enable-password": o.EnablePassword = v; break;
                default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
            }
        }
        if (telnetPort is not { } port)
        {
            new Session(Console.OpenStandardInput(), Console.OpenStandardOutput(), o, telnet: false).Run();
            return 0;
        }
        using var server = new TelnetServer(o, port);
        Console.WriteLine($"Fake {o.Vendor} device: telnet 127.0.0.1 port {server.Port}, user {o.User}, password {o.Password}, configuration from {o.ConfigFile}. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

/// <summary>Serves the fake device over Telnet on 127.0.0.1, each connection a session on its own thread.</summary>
public sealed class TelnetServer : IDisposable
{
    private readonly TcpListener _listener;

    /// <summary>The port it listens on (a free one when 0 was asked for).</summary>
    public int Port { get; }

    public TelnetServer(DeviceOptions options, int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(() => Accept(options)) { IsBackground = true }.Start();
    }

    private void Accept(DeviceOptions options)
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; } // stopped
            new Thread(() =>
            {
                using (client)
                    try { new Session(client.GetStream(), client.GetStream(), options, telnet: true).Run(); }
                    catch (Exception e) when (e is IOException or ObjectDisposedException) { /* the client went away */ }
            }) { IsBackground = true }.Start();
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>One session: login (Telnet only), then commands until exit or a closed connection.</summary>
public sealed class Session(Stream input, Stream output, DeviceOptions o, bool telnet)
{
    private const int PageLines = 24;
    private readonly string _host = o.Vendor switch
    {
        "cisco" => "fake-sw1",
        "aruba" => "fake-sw2",
        "fortinet" => "fake-fw1",
        _ => throw new ArgumentException("Unknown vendor " + o.Vendor + ": use cisco, aruba or fortinet."),
    };
    private bool _afterCr;
    private bool _paging = true;
    private bool _privileged;

    private string Prompt => o.Vendor == "fortinet" ? _host + " # " : _host + (_privileged ? "#" : ">");

    public void Run()
    {
        if (telnet)
        {
            // Like a real device: it will echo and suppress go-ahead, and asks for the window size.
            output.Write([255, 251, 1, 255, 251, 3, 255, 253, 31], 0, 9);
            if (!Login())
                return;
        }
        _privileged = o.Vendor != "cisco" || o.EnablePassword is null;
        Write("\r\n" + Prompt);
        while (ReadLine(echo: true) is { } line)
        {
            var cmd = line.Trim();
            if (cmd is "exit" or "logout" or "quit")
                return;
            Answer(cmd);
            Write(Prompt);
        }
    }

    private bool Login()
    {
        if (o.Vendor == "cisco")
            Write("\r\nUser Access Verification\r\n\r\n");
        if (o.Vendor == "aruba")
        {
            Write("\r\nFake ProCurve switch\r\n\r\nPress any key to continue");
            if (ReadByte() < 0)
                return false;
            Write("\r\n");
        }
        for (var tries = 0; tries < 3; tries++)
        {
            Write(o.Vendor == "fortinet" ? _host + " login: " : "Username: ");
            var user = ReadLine(echo: true);
            if (user is null)
                return false;
            Write("Password: ");
            var password = ReadLine(echo: false);
            if (password is null)
                return false;
            if (user == o.User && password == o.Password)
                return true;
            Write(o.Vendor == "cisco" ? "% Login invalid\r\n\r\n" : "Login incorrect\r\n");
        }
        return false;
    }

    private void Answer(string cmd)
    {
        if (cmd.Length == 0)
            return;
        // Cisco's user mode (the '>' prompt) shows no configuration: `enable` leads on.
        if (!_privileged)
        {
            if (cmd == "enable")
                Enable();
            else
                Write("% Invalid input detected at '^' marker.\r\n");
            return;
        }
        var (configCommand, pagingOff) = o.Vendor switch
        {
            "fortinet" => ("show full-configuration", ""),
            "aruba" => ("show running-config", "no page"),
            _ => ("show running-config", "terminal length 0"),
        };
        if (cmd == pagingOff)
            _paging = false;
        else if (cmd == configCommand)
            Print(File.ReadAllLines(o.ConfigFile));
        else if (cmd.StartsWith("show logging") && o.Vendor != "fortinet")
            Print(o.AuditFile is { } audit && File.Exists(audit) ? File.ReadAllLines(audit) : []);
        else if (cmd is not ("terminal width 0" or "enable"))
            Write("% Invalid input: " + cmd + "\r\n");
    }

    private void Enable()
    {
        for (var tries = 0; tries < 3; tries++)
        {
            Write("Password: ");
            if (ReadLine(echo: false) is not { } password)
                return;
            if (password == o.EnablePassword)
            {
                _privileged = true;
                return;
            }
        }
        Write("% Bad secrets\r\n");
    }

    /// <summary>Prints the lines, pausing every page until a key comes while paging is on.</summary>
    private void Print(string[] lines)
    {
        for (var i = 0; i < lines.Length; i++)
        {
            if (_paging && i > 0 && i % PageLines == 0)
            {
                Write(" --More-- ");
                var key = ReadByte();
                Write("\r          \r");
                if (key is < 0 or 'q')
                    return;
            }
            Write(lines[i] + "\r\n");
        }
    }

    private void Write(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
    }

    /// <summary>The next byte typed, with Telnet commands skipped and a line end of CR LF or CR NUL read as one CR; -1 at the end.</summary>
    private int ReadByte()
    {
        while (true)
        {
            var b = input.ReadByte();
            if (b == 255 && telnet)
            {
                // The client's answers to the negotiation: an option byte follows, or a subnegotiation up to SE.
                var c = input.ReadByte();
                if (c is >= 251 and <= 254)
                    input.ReadByte();
                else if (c == 250)
                    while (input.ReadByte() is not (240 or -1)) { }
                if (c != 255)
                    continue;
            }
            if (_afterCr && b is 10 or 0)
            {
                _afterCr = false;
                continue;
            }
            _afterCr = b == '\r';
            return b;
        }
    }

    /// <summary>One line typed, echoed when <paramref name="echo"/> (passwords are not); null when the connection ended.</summary>
    private string? ReadLine(bool echo)
    {
        var line = new StringBuilder();
        while (true)
        {
            var b = ReadByte();
            if (b < 0)
                return null;
            if (b is '\r' or '\n')
            {
                Write("\r\n");
                return line.ToString();
            }
            if (b is 8 or 127)
            {
                if (line.Length > 0)
                {
                    line.Length--;
                    if (echo)
                        Write("\b \b");
                }
                continue;
            }
            line.Append((char)b);
            if (echo)
                Write(((char)b).ToString());
        }
    }
}
