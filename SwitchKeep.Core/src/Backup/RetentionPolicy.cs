using System.Globalization;
using Serilog;

namespace SwitchKeep.Core.Backup;

/// <summary>How many versions of a device to keep.</summary>
public enum RetentionMode
{
    /// <summary>Keep every version (default).</summary>
    All,

    /// <summary>Keep the most recent N versions.</summary>
    LastN,

    /// <summary>Keep versions captured within the last N days.</summary>
    Days
}

/// <summary>
/// Retention rule: <c>all</c> (default), <c>last:N</c>,
/// <c>days:N</c>. The most recent version is always kept, whatever the rule.
/// </summary>
public readonly record struct RetentionPolicy(RetentionMode Mode, int Value)
{
    /// <summary>Keep everything — the failure-proof default (keep old rather than delete).</summary>
    public static readonly RetentionPolicy All = new(RetentionMode.All, 0);

    public const int MaxValue = 100_000;
    public const int MaxDeletesPerRun = 500;

    /// <summary>
    /// Parses a retention rule. Accepts <c>all</c>, <c>last:N</c> and <c>days:N</c>
    /// (N between 1 and 100000). On failure <paramref name="policy"/> is set to the
    /// default (all) and the method returns <c>false</c>.
    /// </summary>
    public static bool TryParse(string? text, out RetentionPolicy policy)
    {
        // Set before any check so that every false return leaves the policy at All.
        policy = All;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var raw = text.Trim();
        if (raw.Equals("all", StringComparison.OrdinalIgnoreCase)) return true;

        // A colon at index 0 (":5") or no colon at all is rejected. NumberStyles.None refuses
        // signs, separators and decimals, so "-3", "+3" and "1,000" fail, as do values too large
        // for int.
        var colon = raw.IndexOf(':');
        if (colon <= 0
            || !int.TryParse(raw[(colon + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || value is < 1 or > MaxValue)
            return false;

        var kind = raw[..colon].Trim();
        if (kind.Equals("last", StringComparison.OrdinalIgnoreCase))
        { policy = new RetentionPolicy(RetentionMode.LastN, value); return true; }
        if (kind.Equals("days", StringComparison.OrdinalIgnoreCase))
        { policy = new RetentionPolicy(RetentionMode.Days, value); return true; }
        return false;
    }

    /// <summary>Policy from the settings, tolerant: any error gives <see cref="All"/>.</summary>
    public static RetentionPolicy FromSettings(Config.AppSettings s)
        => TryParse(s.Retention, out var p) ? p : All;

    /// <summary>
    /// The output is the same syntax TryParse accepts, so a policy round-trips through text.
    /// </summary>
    public override string ToString() => Mode switch
    {
        RetentionMode.LastN => $"last:{Value}",
        RetentionMode.Days => $"days:{Value}",
        _ => "all"
    };

    /// <summary>Human-readable sentence describing the rule.</summary>
    public string Describe() => Mode switch
    {
        RetentionMode.LastN => $"keep the last {Value} version(s) of each device",
        RetentionMode.Days => $"keep versions newer than {Value} day(s)",
        _ => "keep all versions"
    };

    /// <summary>
    /// Versions this policy says to remove (never the newest one). At most
    /// <see cref="MaxDeletesPerRun"/> per run; the rest waits for the next one.
    /// </summary>
    public List<VersionInfo> ToRemove(IReadOnlyList<VersionInfo> ascending, DateTime nowUtc)
    {
        if (ascending.Count <= 1 || Mode == RetentionMode.All)
            return new List<VersionInfo>();

        // This relies on the list being in ascending order, so its last item is the newest one.
        var candidates = ascending.Take(ascending.Count - 1);   // preserve the newest
        // Copied to a local because a lambda inside a struct cannot capture this.
        var days = Value;
        // For example, 10 versions with last:3 removes the oldest 7. If N is at least the count,
        // Max gives 0 and nothing is removed. A version captured exactly at the cutoff is kept.
        IEnumerable<VersionInfo> toRemove = Mode == RetentionMode.LastN
            ? candidates.Take(Math.Max(0, ascending.Count - Value)).ToList()
            : candidates.Where(v => v.CapturedUtc < nowUtc.AddDays(-days)).ToList();

        // Because the list is ascending, the cap removes the oldest versions first.
        return toRemove.Take(MaxDeletesPerRun).ToList();
    }
}

public static class RetentionExtensions
{
    /// <summary>
    /// Applies <see cref="RetentionPolicy"/> to a device: removes the versions it says
    /// to remove. <c>All</c> is a no-op. Returns the number of removed versions.
    /// On an I/O, access or argument error it logs and returns 0.
    /// </summary>
    public static int ApplyRetention(this ConfigStore store, string deviceId, RetentionPolicy policy, DateTime nowUtc)
    {
        // Only I/O, access and argument errors are caught here; any other exception reaches the
        // caller.
        try
        {
            var toRemove = policy.ToRemove(store.List(deviceId), nowUtc);
            var removed = 0;
            foreach (var version in toRemove)
                if (store.DeleteVersion(deviceId, version.Id)) removed++;

            if (removed > 0)
                Log.Information("Retention ({Policy}) removed {Count} old version(s) of device {DeviceId}",
                    policy.ToString(), removed, deviceId);
            // A delete that returns false is counted as not removed and is retried on a later run.
            if (removed < toRemove.Count)
                Log.Warning("Retention could not delete {Count} old version(s) of device {DeviceId}; they stay until the next backup",
                    toRemove.Count - removed, deviceId);
            return removed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Warning(ex, "Retention could not run for device {DeviceId}", deviceId);
            return 0;
        }
    }
}
