namespace SwitchKeep.Core.Licensing;

/// <summary>How many devices the edition in force backs up.</summary>
public static class DevicePlan
{
    /// <summary>Devices the free edition backs up.</summary>
    public const int FreeDevices = 3;

    /// <summary>The device limit in force: 3 on the free edition, the plan's limit when paid,
    /// null for none.</summary>
    public static int? Current() => AppLicense.IsPaidEdition ? AppLicense.Core.DeviceLimit : FreeDevices;

    /// <summary>Null when <paramref name="deviceCount"/> devices fit the limit; else the
    /// sentence the user sees.</summary>
    public static string? Problem(int? limit, int deviceCount, bool paid) =>
        limit is not { } cap || deviceCount <= cap ? null
        : paid ? $"Your plan covers {cap} devices, so devices past the first {cap} are skipped. Upgrade the plan to back up more."
        : $"The free edition backs up {cap} devices, so devices past the first {cap} are skipped. "
          + "Start the free trial or activate a license (License tab, or 'switchkeep-cli license') to back up more.";
}
