namespace SwitchKeep.Core.Scheduling;

/// <summary>
/// Arithmetic for the agent: a simple daily run, and a weekly one. The clock is always passed in as an argument,
/// so the whole thing is deterministic in tests.
/// </summary>
public static class Schedule
{
    /// <summary>Accepts "h:mm" or "hh:mm".</summary>
    public static bool TryParse(string? text, out TimeSpan at)
        => TimeSpan.TryParseExact(text, @"h\:mm", null, out at)
           || TimeSpan.TryParseExact(text, @"hh\:mm", null, out at);

    /// <summary>
    /// Is it time for a run that has not yet been done today (or, with <paramref name="weekday"/>: this week)?
    /// <paramref name="lastRunLocal"/> null means: never run yet - then every run is due.
    /// Another run can only be due once the clock has reached the next moment, even if the last one happened only a minute ago.
    /// A recorded run time far in the future (the clock was set back) is ignored, otherwise a schedule would not run again
    /// until that point has been reached.
    /// </summary>
    public static bool IsDue(DateTime nowLocal, string? atText, DateTime? lastRunLocal, DayOfWeek? weekday = null)
    {
        // A missing or unreadable time falls back to 02:00.
        if (!TryParse(atText, out var at)) at = TimeSpan.FromHours(2);
        var next = nowLocal.Date + at;
        if (weekday is { } w)
        {
            // This is the number of days back to the chosen weekday. With now on Wednesday (3) and
            // w Monday (1): (3 - 1 + 7) % 7 = 2, so next moves back to Monday.
            var backToIt = ((int)nowLocal.DayOfWeek - (int)w + 7) % 7;
            next = next.AddDays(-backToIt);
            if (next > nowLocal) next = next.AddDays(-7);                // the planned time in this week has not yet been reached
        }
        // Only a recorded run more than 26 hours ahead of now is discarded. A smaller offset still
        // counts and holds the schedule back until next passes it.
        if (lastRunLocal is { } last && last > nowLocal.AddHours(26))
            lastRunLocal = null;                                         // Clock has been set back: that run cannot be in the future
        // A run is due once the scheduled moment has passed and no run is recorded at or after it.
        return nowLocal >= next && (lastRunLocal is null || lastRunLocal < next);
    }
}
