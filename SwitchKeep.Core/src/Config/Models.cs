namespace SwitchKeep.Core.Config;

/// <summary>Manufacturer preset of a device.</summary>
public enum Vendor
{
    /// <summary>
    /// CiscoIos is 0, the value of an uninitialized Vendor.
    /// </summary>
    CiscoIos,
    ArubaOsSwitch,
    Fortinet
}

/// <summary>Transport used to reach the device.</summary>
public enum DeviceProtocol
{
    /// <summary>SSH.</summary>
    Ssh,

    /// <summary>Telnet.</summary>
    Telnet
}
