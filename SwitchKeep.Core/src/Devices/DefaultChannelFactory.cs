using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Devices;

/// <summary>
/// Connects to a device over SSH (password or keyboard-interactive login, a shell with a terminal) or Telnet
/// (a plain TCP connection). Every way of not getting there ends in a <see cref="DeviceException"/> naming
/// host and port, so the device list says why.
/// </summary>
public sealed class DefaultChannelFactory : IChannelFactory
{
    /// <summary>How long connecting (and, over SSH, each step of the login) may take.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    public async Task<IShellChannel> OpenAsync(DeviceConfig device, string password, CancellationToken ct)
    {
        var where = device.Host + " port " + device.Port;
        return device.Protocol == DeviceProtocol.Telnet
            ? await OpenTelnetAsync(device, where, ct)
            : await OpenSshAsync(device, password, where, ct);
    }

    private static async Task<IShellChannel> OpenTelnetAsync(DeviceConfig device, string where, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            // ConnectAsync takes no token on .NET Framework, so the wait for it is bounded here.
            var connect = tcp.ConnectAsync(device.Host, device.Port);
            if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout, ct)) != connect)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            await connect;
            return new StreamChannel(tcp.GetStream(), tcp, where, null, telnet: true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            tcp.Dispose();
            throw Unreachable(e, where);
        }
    }

    private static async Task<IShellChannel> OpenSshAsync(DeviceConfig device, string password, string where, CancellationToken ct)
    {
        // Devices that only offer keyboard-interactive ask for the password as a prompt.
        var keyboard = new KeyboardInteractiveAuthenticationMethod(device.User);
        keyboard.AuthenticationPrompt += (_, e) =>
        {
            foreach (var prompt in e.Prompts)
                prompt.Response = password;
        };
        var info = new ConnectionInfo(device.Host, device.Port, device.User,
            new PasswordAuthenticationMethod(device.User, password), keyboard) { Timeout = ConnectTimeout };
        var client = new SshClient(info);
        string? seen = null;
        var keyChanged = false;
        // Checked during the key exchange, so a device that is not the one pinned never sees the password.
        client.HostKeyReceived += (_, e) =>
        {
            seen = e.FingerPrintSHA256;
            keyChanged = device.HostKeySha256.Length > 0 && device.HostKeySha256 != seen;
            e.CanTrust = !keyChanged;
        };
        try
        {
            await client.ConnectAsync(ct);
            var shell = client.CreateShellStream("vt100", 200, 48, 0, 0, 65536);
            return new StreamChannel(shell, client, where, seen, telnet: false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            client.Dispose();
            if (keyChanged)
                throw new DeviceException("The SSH host key of " + where + " has changed since it was first seen, so SwitchKeep did not log in: "
                    + "the device may have been replaced, or something else answers in its place. If the device was replaced, "
                    + "Edit device > Forget host key accepts the new key.", e);
            throw Unreachable(e, where);
        }
    }

    /// <summary>Says in plain words why the connection or the login failed.</summary>
    private static DeviceException Unreachable(Exception e, string where) => new(e switch
    {
        SshAuthenticationException => "The login was refused (wrong user name or password) by " + where + ".",
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }
            => "The device's address could not be found (" + where + "). Check the host name.",
        SocketException { SocketErrorCode: SocketError.ConnectionRefused }
            => "The connection to " + where + " was refused: nothing answers on that port. Check the address, the port and the protocol.",
        SocketException { SocketErrorCode: SocketError.TimedOut } or SshOperationTimeoutException or TimeoutException
            => "No answer from " + where + " within " + (int)ConnectTimeout.TotalSeconds + " seconds. Check that the device is on, reachable from this computer and speaks the protocol chosen.",
        _ => "Could not connect to " + where + ": " + e.Message,
    }, e);
}
