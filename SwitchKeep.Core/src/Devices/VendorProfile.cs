using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Devices;

/// <summary>
/// What to say to one vendor and how to recognise its answers. Plain data so a vendor is a row here,
/// not another driver.
/// </summary>
public sealed record VendorProfile(
    Vendor Vendor,
    string DisplayName,
    IReadOnlyList<string> PreCommands,
    string ConfigCommand,
    IReadOnlyList<string> AuditCommands,
    IReadOnlyList<string> PostCommands,
    bool SupportsEnable)
{
    /// <summary>
    /// Each vendor is one row. Cisco turns off paging and the width limit first and reads
    /// config-change log lines for the audit. Fortinet sends no setup commands and depends on the
    /// pager answering in ReadAsync. A vendor without a row throws.
    /// </summary>
    public static VendorProfile For(Vendor v) => v switch
    {
        Vendor.CiscoIos => new(
            v,
            "Cisco IOS / IOS-XE (beta)",
            PreCommands: ["terminal length 0", "terminal width 0"],
            ConfigCommand: "show running-config",
            AuditCommands: ["show logging | include %SYS-5-CONFIG_I"],
            PostCommands: ["exit"],
            SupportsEnable: true),
        Vendor.ArubaOsSwitch => new(
            v,
            "HP / Aruba switch (ProVision, ArubaOS-Switch) (beta)",
            PreCommands: ["no page"],
            ConfigCommand: "show running-config",
            // The event log is read newest first and filtered on the switch, so only the lines that record
            // a configuration change come back.
            AuditCommands: ["show logging -r | include (onfig|ommit)"],
            PostCommands: ["logout"],
            // On some releases the password after `enable` must be the user's own, not the global enable
            // password: then the device asks for the user name and password once more, which the driver
            // reports instead of working. Those devices need privilege 15 on the login used.
            SupportsEnable: false),
        Vendor.Fortinet => new(
            v,
            "Fortinet FortiGate (FortiOS) (beta)",
            PreCommands: [],
            ConfigCommand: "show full-configuration",
            AuditCommands: [],
            PostCommands: ["exit"],
            SupportsEnable: false),
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>
    /// Touches every enum value, so an enum member without a row in For makes enumerating this
    /// throw.
    /// </summary>
    public static IEnumerable<VendorProfile> All => Enum.GetValues<Vendor>().Select(For);
}
