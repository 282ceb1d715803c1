using System.Diagnostics;
using System.Text.RegularExpressions;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;

namespace SwitchKeep.Core.Backup;

/// <summary>One hit: which device, which version, which line.</summary>
public sealed record SearchHit(DeviceConfig Device, string VersionId, int LineNo, string Text);

/// <summary>
/// Searches all configurations for one or more lines ("Who filled in ACL 101 again?"). Only the latest version
/// of each device is searched — that is what matters when a cable is being changed; an older version of the
/// same line would only confuse.
/// </summary>
/// <remarks>
/// Per device there can be millions of lines, so the search is careful with time. A regular expression can be
/// slow without bound on unfavourable input, so each match has a timeout and the budget for a regex search is 30 seconds.
/// What is found is masked before leaving (<see cref="SecretMasker"/>): "Who changed the password of ACL 101 again?"
/// must not show the password either.
/// </remarks>
public static class ConfigSearch
{
    /// <summary>The latest version of each device only — what matters when a cable is being changed; an older version of the same line would only confuse.</summary>
    public static List<SearchHit> Search(ConfigStore store, IEnumerable<DeviceConfig> devices, string query, bool regex,
        bool maskSecrets = true, int max = 1000, Action<string>? notice = null)
    {
        var hits = new List<SearchHit>();
        var timeouts = 0;
        // The timer starts before the pattern is compiled, so compile time also counts toward the
        // 30-second budget.
        var timer = Stopwatch.StartNew();

        // An empty or whitespace-only query returns no hits instead of matching every line.
        if (string.IsNullOrWhiteSpace(query)) return hits;
        Regex? rx = null;
        if (regex)
        {
            // An invalid pattern gives an empty result here; RegexError supplies the reason to
            // show the user.
            try { rx = new Regex(query, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2)); }
            catch (ArgumentException) { return hits; }
        }

        foreach (var d in devices)
        {
            var latest = store.Latest(d.Id);
            if (latest is null) continue;
            var lines = ConfigDiff.SplitLines(store.Read(d.Id, latest.Id));
            string[]? masked = null;
            for (var i = 0; i < lines.Length; i++)
            {
                // A pattern that does not match simply yields false (the time limit also counts as a reject).
                var hit = rx is not null ? SafeIsMatch(rx, lines[i], ref timeouts) : lines[i].Contains(query, StringComparison.OrdinalIgnoreCase);
                // Both limits are checked after every line, but one line can still run up to the
                // 2-second match timeout. The 30-second budget applies only to regex searches; a
                // plain substring search has no time limit.
                if (timeouts >= 3 || (rx is not null && timer.Elapsed > TimeSpan.FromSeconds(30)))
                {
                    notice?.Invoke("The search was stopped: this regular expression is too slow on these configurations. Use a simpler pattern.");
                    return hits;
                }
                if (!hit) continue;
                // Masking runs at most once per device and only when that device has a hit.
                // masked[i] relies on MaskLines returning one line per input line.
                masked ??= maskSecrets ? SecretMasker.MaskLines(lines).ToArray() : lines;
                hits.Add(new SearchHit(d, latest.Id, i + 1, masked[i]));

                // max caps the hits across all devices, not per device.
                if (hits.Count >= max) return hits;
            }
        }
        return hits;
    }

    /// <summary>For live feedback while typing a pattern: null = valid, otherwise the explanation for the user.</summary>
    public static string? RegexError(string pattern)
    {
        // This uses the same options and timeout as Search, so the live check accepts exactly the
        // patterns Search can compile.
        try { _ = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2)); return null; }
        catch (ArgumentException ex) { return ex.Message; }
    }

    /// <summary>A match that exceeds the time limit counts as a reject (not endless); after three of those the search is stopped.</summary>
    private static bool SafeIsMatch(Regex rx, string line, ref int timeouts)
    {
        try { return rx.IsMatch(line); }
        catch (RegexMatchTimeoutException) { timeouts++; return false; }
    }
}
