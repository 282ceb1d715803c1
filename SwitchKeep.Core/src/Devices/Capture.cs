namespace SwitchKeep.Core.Devices;

/// <summary>What one session read off a device: the configuration, its change log and the host key it showed.</summary>
public sealed class Capture(string config, string auditText, string? hostKeySha256)
{
    /// <summary>The configuration as the device printed it, before normalizing.</summary>
    public string Config { get; } = config;

    /// <summary>The lines of the device's own log that record configuration changes; "" when it has none.</summary>
    public string AuditText { get; } = auditText;

    /// <summary>The SSH host key's SHA-256 fingerprint; "" over Telnet, which has no host key.</summary>
    public string HostKeySha256 { get; } = hostKeySha256 ?? "";
}
