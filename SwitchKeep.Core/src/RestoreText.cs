using System.Text;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;

namespace SwitchKeep.Core;

/// <summary>
/// The commands that take a device from its current configuration back to an older saved one, for a person
/// to review and paste in; SwitchKeep never sends them.
/// </summary>
/// <remarks>
/// Only the differences are written, each under its parent section lines (found by indentation, the way
/// the devices print their sections). What was added since is removed: Cisco and ArubaOS-Switch with
/// "no ...", FortiOS with "unset ..." (or "delete" for a table entry) inside its config/edit path, closed
/// with next/end. Secrets are not masked: the text has to set them again.
/// </remarks>
public static class RestoreText
{
    /// <summary>The restore text for <paramref name="device"/>, from <paramref name="currentText"/> back to <paramref name="olderText"/> (saved at <paramref name="whenText"/>).</summary>
    public static string Build(DeviceConfig device, string whenText, string olderText, string currentText)
    {
        var forti = device.Vendor == Vendor.Fortinet;
        var comment = device.Vendor switch { Vendor.Fortinet => "#", Vendor.ArubaOsSwitch => ";", _ => "!" };
        var sb = new StringBuilder();
        sb.Append($"{comment} Restore text for {device.DisplayName} ({device.Host}), {VendorProfile.For(device.Vendor).DisplayName}\n")
          .Append($"{comment} Takes the current configuration back to the version of {whenText}.\n")
          .Append($"{comment} Review it, then paste it " + (forti ? "at the CLI prompt" : "in configuration mode (configure terminal)") + ". Passwords and keys are in clear text.\n");

        var diff = ConfigDiff.Compute(currentText, olderText);
        // The parents of each line in its own text: current for kept and removed lines, older for added ones.
        var current = ConfigDiff.SplitLines(currentText);
        var older = ConfigDiff.SplitLines(olderText);
        var curParent = Parents(current);
        var oldParent = Parents(older);
        var oldHasChild = new bool[older.Length];
        foreach (var p in oldParent) if (p >= 0) oldHasChild[p] = true;
        var removedHere = new bool[current.Length];

        var changes = new List<(bool Removed, List<string> Path, string Line, bool Opens)>();
        int c = 0, o = 0;
        foreach (var line in diff.Lines)
        {
            if (line.Kind == DiffKind.Same) { c++; o++; continue; }
            var removed = line.Kind == DiffKind.Removed;
            var index = removed ? c++ : o++;
            var (lines, parents) = removed ? (current, curParent) : (older, oldParent);
            if (removed) removedHere[index] = true;
            if (!IsCommand(line.Text)) continue;
            var path = new List<string>();
            var skip = false;
            for (var p = parents[index]; p >= 0; p = parents[p])
            {
                // A line inside a section that goes away with its header needs nothing of its own.
                skip |= removed && removedHere[p];
                path.Insert(0, lines[p]);
            }
            if (!skip) changes.Add((removed, path, line.Text, !removed && oldHasChild[index]));
        }

        // Settings the older version gives a value again need no unset first.
        var setAgain = new HashSet<string>(changes.Where(x => !x.Removed).Select(x => Key(x.Path, x.Line)));
        var open = new List<string>();
        var written = 0;
        foreach (var (removed, path, line, opens) in changes)
        {
            var text = line.Trim();
            var indent = line[..(line.Length - line.TrimStart().Length)];
            string command;
            if (!removed) command = line;
            else if (!forti) command = indent + (text.StartsWith("no ", StringComparison.Ordinal) ? text[3..] : "no " + text);
            else if (text.StartsWith("edit ", StringComparison.Ordinal)) command = indent + "delete " + text[5..];
            else if (text.StartsWith("set ", StringComparison.Ordinal) && !setAgain.Contains(Key(path, line))) command = indent + "un" + Setting(text);
            else continue;

            // Open only the sections that differ from the ones before, closing those left behind.
            var same = 0;
            while (same < open.Count && same < path.Count && open[same] == path[same]) same++;
            Close(same);
            for (var k = same; k < path.Count; k++) { sb.Append(path[k]).Append('\n'); open.Add(path[k]); }
            sb.Append(command).Append('\n');
            // A section restored with its header stays open for the lines under it.
            if (opens) open.Add(line);
            written++;
        }
        Close(0);
        if (written == 0)
            sb.Append($"{comment} No differences: the current configuration already matches that version.\n");
        return sb.ToString();

        // Closes the open sections down to the first keep: exit, or FortiOS next for an entry and end for a config block.
        void Close(int keep)
        {
            for (; open.Count > keep; open.RemoveAt(open.Count - 1))
            {
                var header = open[^1];
                var pad = header[..(header.Length - header.TrimStart().Length)];
                sb.Append(pad).Append(!forti ? "exit" : header.TrimStart().StartsWith("edit ", StringComparison.Ordinal) ? "next" : "end").Append('\n');
            }
        }
    }

    /// <summary>A FortiOS setting under its path, whatever its value.</summary>
    private static string Key(List<string> path, string line) => string.Join("\n", path) + "\n" + Setting(line.Trim());

    /// <summary>The first two words: "set description x" gives "set description".</summary>
    private static string Setting(string s) => string.Join(" ", s.Split(' ').Take(2));

    /// <summary>A configuration line, not a comment, a blank or a section's closing word.</summary>
    private static bool IsCommand(string line)
    {
        var t = line.Trim();
        return t.Length > 0 && t[0] is not ('!' or ';' or '#') && t is not ("exit" or "end" or "next");
    }

    /// <summary>For each line the index of the section line it stands under (the nearest line above it that is indented less), or -1.</summary>
    private static int[] Parents(string[] lines)
    {
        var result = new int[lines.Length];
        var stack = new List<int>();
        for (var i = 0; i < lines.Length; i++)
        {
            var depth = lines[i].Length - lines[i].TrimStart().Length;
            while (stack.Count > 0 && lines[stack[^1]].Length - lines[stack[^1]].TrimStart().Length >= depth)
                stack.RemoveAt(stack.Count - 1);
            result[i] = stack.Count > 0 ? stack[^1] : -1;
            if (IsCommand(lines[i]))
                stack.Add(i);
        }
        return result;
    }
}
