using System.Text.Json.Serialization;
using SwitchKeep.Core.Devices;

namespace SwitchKeep.Core.Config;

/// <summary>One device in the devices.json registry.</summary>
public sealed class DeviceConfig
{
    /// <summary>
    /// Merge matches devices only by Id, so it must stay the same once saved. "N" gives 32 hex
    /// digits with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";   // friendly label shown in the tool
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;      // SSH port, or Telnet port
    public string User { get; set; } = "";

    /// <summary>Vendor dialect of the switch.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Vendor Vendor { get; set; }

    /// <summary>SSH or Telnet.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeviceProtocol Protocol { get; set; }

    /// <summary>Whether this device has an Enable password used for elevated privileges.</summary>
    public bool UsesEnablePassword { get; set; }

    /// <summary>Optional LAN, VLAN or site group shown as a section in the device list.</summary>
    public string Group { get; set; } = "";

    /// <summary>Local HH:mm backup time for this device. When blank, AppSettings.BackupAtLocal applies.</summary>
    public string BackupAt { get; set; }

    /// <summary>Optional weekly backup day.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DayOfWeek? BackupDay { get; set; }

    /// <summary>The SSH host-key fingerprint pinned at first use. Empty until first connect.</summary>
    public string HostKeySha256 { get; set; } = "";

    /// <summary>Per-device cadence state. A device later in the list is not delayed by earlier polling of other devices.</summary>
    public DateTime? LastBackupRunLocal { get; set; }

    /// <summary>
    /// This is derived and not stored. A blank or whitespace Name falls back to Host, and
    /// DeviceNames.Conflict compares this value.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Host : Name;

    /// <summary>
    /// Only Ssh maps to 22. Every other protocol gets 23.
    /// </summary>
    public static int DefaultPort(DeviceProtocol p) => p == DeviceProtocol.Ssh ? 22 : 23;
}
