using SwitchKeep.Core.Config;
using SwitchKeep.Core.Scheduling;

namespace SwitchKeep.Core.Backup;

/// <summary>
/// Decides when each device is backed up and spreads identical start times apart.
/// </summary>
/// <remarks>
/// These are pure functions on top of <see cref="Schedule"/>,
/// not a background thread, for the same reason the schedule is: the callers check them
/// from tray start, OnSchedule and the settings dialog.
/// </remarks>
public static class DeviceSchedule
{
    /// <summary>Length of one start-time slot.</summary>
    public const int SlotMinutes = 5;

    /// <summary>Normalises a typed start time to "HH:mm"; null when it is not a time.</summary>
    public static string? NormalizeTime(string? text)
    {
        // Anything Schedule.TryParse rejects, and null, gives null. Callers fall back to the next
        // default.
        if (text is null || !Schedule.TryParse(text.Trim(), out var t)) return null;
        // Keeps the hour below 24, so the formatted hour is always two digits.
        if (t < TimeSpan.Zero || t >= TimeSpan.FromDays(1)) return null;
        // Seconds are dropped: 7 h 30 min 45 s becomes "07:30".
        return $"{(int)t.TotalHours:D2}:{t.Minutes:D2}";
    }

    /// <summary>The day a schedule fires on; null means every day.</summary>
    public static bool TryParseDay(string? text, out DayOfWeek? day)
    {
        day = null;
        // Blank, "daily" and "every day" succeed with a null day, meaning every day.
        if (string.IsNullOrWhiteSpace(text)
            || text.Trim().Equals("daily", StringComparison.OrdinalIgnoreCase)
            || text.Trim().Equals("every day", StringComparison.OrdinalIgnoreCase)) return true;
        var norm = text.Trim();
        // A prefix needs at least 3 letters: "tue" gives Tuesday, while "t" and "tu" are rejected.
        // Three letters are enough to tell all seven names apart.
        foreach (var d in Enum.GetValues<DayOfWeek>())
            if (d.ToString().Equals(norm, StringComparison.OrdinalIgnoreCase)
                || (norm.Length >= 3 && d.ToString().StartsWith(norm, StringComparison.OrdinalIgnoreCase)))
            {
                day = d;
                return true;
            }
        // On failure day stays null, so callers must check the return value and not the day.
        return false;
    }

    /// <summary>The start time a device is actually due at: its own, else the
    /// app-wide one, else 02:00.</summary>
    public static string EffectiveTime(AppSettings s, DeviceConfig d)
        => NormalizeTime(d.BackupAt) ?? NormalizeTime(s.BackupAtLocal) ?? "02:00";

    /// <summary>The run to measure a due slot from: the device's own last daily run,
    /// else the app-wide one.</summary>
    public static DateTime? LastRun(AppSettings s, DeviceConfig d)
        => d.LastBackupRunLocal ?? s.LastScheduledRunLocal;

    /// <summary>True when the device's own schedule says it is due now.</summary>
    public static bool IsDue(AppSettings s, DeviceConfig d, DateTime nowLocal)
        => Schedule.IsDue(nowLocal, EffectiveTime(s, d), LastRun(s, d), d.BackupDay);

    /// <summary>The devices whose own schedule is due.</summary>
    /// <remarks>Ordered by start time first, then by list order.</remarks>
    public static List<DeviceConfig> Due(AppSettings s, DateTime nowLocal)
        => s.Devices
            .Select((d, i) => (d, i))
            .Where(x => IsDue(s, x.d, nowLocal))
            .OrderBy(x => Schedule.TryParse(EffectiveTime(s, x.d), out var t) ? t : TimeSpan.FromHours(2))
            .ThenBy(x => x.i)
            .Select(x => x.d)
            .ToList();

    /// <summary>Records that a group of devices got their run at the same moment.</summary>
    public static void MarkRun(IEnumerable<DeviceConfig> devices, DateTime nowLocal)
    {
        // Every device in the group gets the identical timestamp.
        foreach (var d in devices) d.LastBackupRunLocal = nowLocal;
    }

    /// <summary>
    /// The next free start time, from 02:00 on, for a device added on the settings screen.
    /// </summary>
    /// <remarks>
    /// A device typed in Settings would otherwise stay on the shared 02:00 slot. Each slot
    /// already taken by a device's effective time is skipped.
    /// </remarks>
    public static string NextFreeSlot(AppSettings s)
    {
        // Devices without their own time count under the app-wide time or 02:00, so that slot
        // shows as taken.
        var used = s.Devices.Select(d => EffectiveTime(s, d)).ToHashSet(StringComparer.Ordinal);
        // 24 * 60 / 5 = 288 slots, one full day.
        for (int slot = 0; slot < 24 * 60 / SlotMinutes; slot++)
        {
            // Slot 3 is 02:15. Past midnight t.Hours wraps: slot 276 is 25:00 and gives "01:00".
            var t = TimeSpan.FromHours(2) + TimeSpan.FromMinutes(slot * SlotMinutes);
            var hhmm = $"{t.Hours:D2}:{t.Minutes:D2}";
            if (!used.Contains(hhmm)) return hhmm;
        }
        return "02:00"; // a full day of slots in use: nothing is free, pile up like before
    }

    /// <summary>
    /// Fills in the schedule defaults for a device added from the settings screen, and
    /// treats it as already covered this morning.
    /// </summary>
    public static void InitializeNew(AppSettings s, DeviceConfig d, DateTime nowLocal)
    {
        // A device that already has its own time keeps it.
        d.BackupAt ??= NextFreeSlot(s);

        // A device added now must not be treated as never run and fired at the very
        // next tray start.
        d.LastBackupRunLocal ??= nowLocal;
    }

    /// <summary>Changes when a device's own scheduled run fires.</summary>
    /// <remarks>
    /// When the run it measures from was earlier today, the device is marked as run at the
    /// later of the new time and now, not backed up now: moving a time must be safe to do
    /// mid working day.
    /// </remarks>
    public static void SetSchedule(AppSettings s, DeviceConfig d, string? time, DayOfWeek? day, DateTime nowLocal)
    {
        var anchor = LastRun(s, d);
        // An unreadable time gives null here. The old time is then kept, but the day is still
        // replaced.
        var t = NormalizeTime(time);

        // Nothing changed: leave LastBackupRunLocal untouched.
        if (t == NormalizeTime(d.BackupAt) && day == d.BackupDay) return;

        d.BackupAt = t ?? d.BackupAt;
        d.BackupDay = day;
        // Only an anchor from earlier today, not in the future, is moved.
        if (anchor is { } a && a.Date == nowLocal.Date && a <= nowLocal)
        {
            // At 10:00, a new time of 14:00 marks the run at 14:00 today. A new time of 08:00
            // marks it at 10:00, which is now.
            d.LastBackupRunLocal = Schedule.TryParse(EffectiveTime(s, d), out var nt)
                ? (nowLocal.Date + nt > nowLocal ? nowLocal.Date + nt : nowLocal)
                : nowLocal;
        }
    }

    /// <summary>Short fleet label for one device: its day and time, vendor-agnostic.</summary>
    public static string Describe(AppSettings s, DeviceConfig d)
        => (d.BackupDay is { } day ? day.ToString()[..3] + " " : "") + EffectiveTime(s, d);

    /// <summary>Gap inserted between the shifted members of one slot group.</summary>
    public static readonly TimeSpan CatchUpSpacing = TimeSpan.FromSeconds(3);

}
