using System.Text;

namespace SwitchKeep.Core.Devices;

/// <summary>
/// Line-by-line comparison of two saved configurations, and the ways it is shown (unified text, masked lines).
/// </summary>
/// <remarks>
/// Configurations run to hundreds of thousands of lines and usually differ in a few, so the common head and
/// tail are taken off first; what is left is matched on the lines that occur exactly once on both sides, in order
/// (their longest common sequence), and each gap between two such anchors is compared the same way. Gaps
/// with no such line ("!", "exit", "next" repeated) are small and get an exact comparison, or, when even
/// they are too large to compare in moments, are shown as removed and added.
/// </remarks>
public static class ConfigDiff
{
    /// <summary>Above this many cells (old lines times new lines) a gap without anchors is not compared line by line.</summary>
    private const long MaxTableCells = 4_000_000;

    /// <summary>Runs of changes longer than this keep their pairing: looking through them at every kept line would take too long.</summary>
    private const int MaxRunToPair = 1000;

    /// <summary>How many unchanged lines <see cref="ToUnified"/> shows around each change.</summary>
    public const int ContextLines = 3;

    /// <summary>Every line of both texts in document order; in each run of changes the removed lines come before the added ones.</summary>
    public static DiffResult Compute(string oldText, string newText)
    {
        var a = SplitLines(oldText);
        var b = SplitLines(newText);
        var raw = new List<DiffLine>(Math.Max(a.Length, b.Length));
        Compare(a, 0, a.Length, b, 0, b.Length, raw);

        // Each run of changes is written removed lines first. A kept line that also stands among the changes just
        // before it is paired with that earlier one instead: of two equal closing lines ("next", "!", "exit") the
        // first closes the section before, and an inserted section then reads from its header to its own closing line.
        var lines = new List<DiffLine>(raw.Count);
        List<DiffLine> removed = [], added = [];
        foreach (var line in raw)
        {
            if (line.Kind != DiffKind.Same) { (line.Kind == DiffKind.Added ? added : removed).Add(line); continue; }
            var small = removed.Count + added.Count <= MaxRunToPair;
            if (small && added.FindIndex(l => l.Text == line.Text) is var j and >= 0)
            {
                lines.AddRange(removed); lines.AddRange(added.Take(j)); lines.Add(line);
                (removed, added) = ([], [.. added.Skip(j + 1), new DiffLine(DiffKind.Added, line.Text)]);
            }
            else if (small && removed.FindIndex(l => l.Text == line.Text) is var k and >= 0)
            {
                lines.AddRange(removed.Take(k)); lines.AddRange(added); lines.Add(line);
                (removed, added) = ([.. removed.Skip(k + 1), new DiffLine(DiffKind.Removed, line.Text)], []);
            }
            else
            {
                lines.AddRange(removed); lines.AddRange(added); lines.Add(line);
                (removed, added) = ([], []);
            }
        }
        lines.AddRange(removed); lines.AddRange(added);
        return new DiffResult(lines);
    }

    private static void Compare(string[] a, int a0, int a1, string[] b, int b0, int b1, List<DiffLine> output)
    {
        for (; a0 < a1 && b0 < b1 && a[a0] == b[b0]; a0++, b0++)
            output.Add(new DiffLine(DiffKind.Same, a[a0]));
        var tail = 0;
        while (a1 - tail > a0 && b1 - tail > b0 && a[a1 - 1 - tail] == b[b1 - 1 - tail])
            tail++;
        a1 -= tail;
        b1 -= tail;

        if (a0 == a1 || b0 == b1)
            Plain(a, a0, a1, b, b0, b1, output);
        else if (Anchors(a, a0, a1, b, b0, b1) is { Count: > 0 } anchors)
        {
            foreach (var (i, j) in anchors)
            {
                Compare(a, a0, i, b, b0, j, output);
                output.Add(new DiffLine(DiffKind.Same, a[i]));
                a0 = i + 1; b0 = j + 1;
            }
            Compare(a, a0, a1, b, b0, b1, output);
        }
        else if ((long)(a1 - a0) * (b1 - b0) <= MaxTableCells)
            Table(a, a0, a1, b, b0, b1, output);
        else
            Plain(a, a0, a1, b, b0, b1, output);
        for (var k = 0; k < tail; k++)
            output.Add(new DiffLine(DiffKind.Same, a[a1 + k]));
    }

    /// <summary>Everything removed, then everything added.</summary>
    private static void Plain(string[] a, int a0, int a1, string[] b, int b0, int b1, List<DiffLine> output)
    {
        for (var i = a0; i < a1; i++) output.Add(new DiffLine(DiffKind.Removed, a[i]));
        for (var j = b0; j < b1; j++) output.Add(new DiffLine(DiffKind.Added, b[j]));
    }

    /// <summary>
    /// The lines that occur once in each range, paired, reduced to the longest run that keeps the same order on
    /// both sides (patience sorting).
    /// </summary>
    private static List<(int I, int J)> Anchors(string[] a, int a0, int a1, string[] b, int b0, int b1)
    {
        // Per text: where it was seen in a (or -2 when twice), and where in b (or -2).
        var seen = new Dictionary<string, (int I, int J)>(StringComparer.Ordinal);
        for (var i = a0; i < a1; i++)
            seen[a[i]] = seen.TryGetValue(a[i], out var s) ? (-2, s.J) : (i, -1);
        for (var j = b0; j < b1; j++)
            if (seen.TryGetValue(b[j], out var s))
                seen[b[j]] = (s.I, s.J == -1 ? j : -2);

        // The pairs in the order of the old text; the longest increasing run of their new positions.
        var pairs = seen.Values.Where(p => p.I >= 0 && p.J >= 0).OrderBy(p => p.I).ToList();
        var tops = new List<int>();          // index into pairs of the smallest end of a run of each length
        var back = new int[pairs.Count];     // the pair before each one in its run
        for (var k = 0; k < pairs.Count; k++)
        {
            int lo = 0, hi = tops.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (pairs[tops[mid]].J < pairs[k].J) lo = mid + 1; else hi = mid;
            }
            back[k] = lo > 0 ? tops[lo - 1] : -1;
            if (lo == tops.Count) tops.Add(k); else tops[lo] = k;
        }
        var result = new List<(int, int)>();
        for (var k = tops.Count > 0 ? tops[^1] : -1; k >= 0; k = back[k])
            result.Add(pairs[k]);
        result.Reverse();
        return result;
    }

    /// <summary>Exact longest common subsequence of two small ranges.</summary>
    private static void Table(string[] a, int a0, int a1, string[] b, int b0, int b1, List<DiffLine> output)
    {
        int n = a1 - a0, m = b1 - b0;
        // len[i, j]: how many lines a[i..] and b[j..] have in common.
        var len = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                len[i, j] = a[a0 + i] == b[b0 + j] ? len[i + 1, j + 1] + 1 : Math.Max(len[i + 1, j], len[i, j + 1]);
        int x = 0, y = 0;
        while (x < n || y < m)
        {
            if (x < n && y < m && a[a0 + x] == b[b0 + y])
            { output.Add(new DiffLine(DiffKind.Same, a[a0 + x])); x++; y++; }
            else if (y == m || (x < n && len[x + 1, y] >= len[x, y + 1]))
                output.Add(new DiffLine(DiffKind.Removed, a[a0 + x++]));
            else
                output.Add(new DiffLine(DiffKind.Added, b[b0 + y++]));
        }
    }

    /// <summary>
    /// The changes as unified text: "@@ -old,count +new,count @@" before each group, changed lines marked "-" and
    /// "+", <see cref="ContextLines"/> unchanged lines around them marked " ". Empty when nothing changed.
    /// </summary>
    public static string ToUnified(DiffResult diff, bool mask = true)
    {
        var lines = diff.Lines;
        var texts = mask ? MaskedTexts(diff) : lines.Select(l => l.Text).ToArray();
        // Line numbers in the old and new text at each diff line.
        var oldNo = new int[lines.Count + 1];
        var newNo = new int[lines.Count + 1];
        for (var i = 0; i < lines.Count; i++)
        {
            oldNo[i + 1] = oldNo[i] + (lines[i].Kind == DiffKind.Added ? 0 : 1);
            newNo[i + 1] = newNo[i] + (lines[i].Kind == DiffKind.Removed ? 0 : 1);
        }

        var sb = new StringBuilder();
        var start = 0;
        while (true)
        {
            var first = start;
            while (first < lines.Count && lines[first].Kind == DiffKind.Same) first++;
            if (first == lines.Count) break;
            // The group runs on while the next change is within two contexts of the last one.
            var from = Math.Max(start, first - ContextLines);
            var last = first;
            for (var k = first; k < lines.Count && k <= last + 2 * ContextLines; k++)
                if (lines[k].Kind != DiffKind.Same) last = k;
            var to = Math.Min(lines.Count, last + 1 + ContextLines);
            sb.Append($"@@ -{oldNo[from] + 1},{oldNo[to] - oldNo[from]} +{newNo[from] + 1},{newNo[to] - newNo[from]} @@\n");
            for (var k = from; k < to; k++)
                sb.Append(lines[k].Kind switch { DiffKind.Added => '+', DiffKind.Removed => '-', _ => ' ' }).Append(texts[k]).Append('\n');
            start = to;
        }
        return sb.ToString();
    }

    /// <summary>The masked text of each diff line, index for index with <see cref="DiffResult.Lines"/>.</summary>
    /// <remarks>Each side is masked as a whole text, so a secret spread over several lines (a private key) is hidden in every one of them.</remarks>
    public static string[] MaskedTexts(DiffResult diff)
    {
        var lines = diff.Lines;
        var oldMasked = SecretMasker.MaskLines(lines.Where(l => l.Kind != DiffKind.Added).Select(l => l.Text).ToList());
        var newMasked = SecretMasker.MaskLines(lines.Where(l => l.Kind != DiffKind.Removed).Select(l => l.Text).ToList());
        var result = new string[lines.Count];
        int o = 0, n = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Kind != DiffKind.Added) o++;
            result[i] = lines[i].Kind == DiffKind.Removed ? oldMasked[o - 1] : newMasked[n++];
        }
        return result;
    }

    /// <summary>The lines of a text, without their line ends; a final line end makes no extra empty line.</summary>
    public static string[] SplitLines(string text)
    {
        var lines = (text.EndsWith('\n') ? text[..^1] : text).Split('\n');
        for (var i = 0; i < lines.Length; i++)
            if (lines[i].EndsWith('\r')) lines[i] = lines[i][..^1];
        return text.Length == 0 ? [] : lines;
    }
}
