namespace SwitchKeep.Core.Devices;

/// <summary>Channel already authenticated and positioned at the prompt; closing it ends the session.</summary>
public interface IShellChannel : IAsyncDisposable
{
    /// <summary>Sends <paramref name="text"/> to the device.</summary>
    Task SendAsync(string text, CancellationToken ct);

    /// <summary>Reads until no byte arrives for <paramref name="idle"/>.</summary>
    Task<string> ReceiveAsync(TimeSpan idle, CancellationToken ct);

    /// <summary>SHA256 fingerprint of the host key; <c>null</c> when there is none.</summary>
    string? HostKeySha256 { get; }
}

/// <summary>Opens an authenticated channel to a device.</summary>
public interface IChannelFactory
{
    /// <summary>
    /// The caller owns the returned channel, and disposing it ends the device session.
    /// </summary>
    Task<IShellChannel> OpenAsync(Config.DeviceConfig device, string password, CancellationToken ct);
}
