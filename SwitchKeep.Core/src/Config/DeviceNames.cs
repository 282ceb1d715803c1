namespace SwitchKeep.Core.Config;

/// <summary>Device labels, kept unambiguous.</summary>
public static class DeviceNames
{
    /// <summary>
    /// The device, if any, whose shown name collides with the candidate's: the saved device being edited is ignored, since it may keep its own label. The label is what selects the target, blank falls back to the host. The comparison is trimmed and case blind, like the command-line selection is.
    /// </summary>
    public static DeviceConfig? Conflict(IEnumerable<DeviceConfig> devices, DeviceConfig candidate)
        => devices.FirstOrDefault(d => d.Id != candidate.Id && d.DisplayName.Trim().Equals(candidate.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase));
}
