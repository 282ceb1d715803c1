namespace SwitchKeep.Core.Devices;

// SKELETON: to be written (issue 3).
public sealed class DefaultChannelFactory : IChannelFactory
{
    public Task<IShellChannel> OpenAsync(Config.DeviceConfig device, string password, CancellationToken ct) => throw new NotImplementedException();
}
