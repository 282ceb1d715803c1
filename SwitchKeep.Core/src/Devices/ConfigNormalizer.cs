using System.Text.RegularExpressions;
using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Devices;

/// <summary>The configuration as it is saved and hashed, with what the device says about its last change.</summary>
/// <param name="ChangedBy">The user the device names for the last change; "" when it doesn't say.</param>
/// <param name="ChangedAtText">When the device says the change happened, in its own clock; "" when it doesn't say.</param>
public sealed record NormalizedConfig(string Text, string ChangedBy, string ChangedAtText);

/// <summary>
/// Takes out of a capture the lines that change without a configuration change (byte counts, save stamps,
/// clock drift, build headers), so an unchanged device hashes the same and saves no new version.
/// </summary>
public static class ConfigNormalizer
{
    // Cisco: "! Last configuration change at 10:15:32 UTC Mon Mar 4 2024 by admin" (no "by" when the change
    // came in without a login, for example over SNMP).
    private static readonly Regex CiscoLastChange = new(@"^!\s*Last configuration change at (?<at>.+?)(?:\s+by\s+(?<by>\S+))?\s*$", RegexOptions.Compiled);
    private static readonly Regex CiscoDrop = new(
        @"^(?:Building configuration\.\.\.|Current configuration\s*:.*|!\s*Last configuration change at .*|!\s*NVRAM config last updated at .*|!\s*No configuration change since last restart.*|ntp clock-period .*)$",
        RegexOptions.Compiled);
    // FortiOS: "#config-version=FGT60F-7.2.5-FW-build1517-230606:opmode=0:vdom=0:user=admin".
    private static readonly Regex FortiUser = new(@"^#config-version=.*?:user=(?<by>[^:\s]+)", RegexOptions.Compiled);
    private static readonly Regex FortiDrop = new(@"^#(?:config-version|conf_file_ver|buildno|global_vdom)=", RegexOptions.Compiled);
    private static readonly Regex ArubaDrop = new(@"^Running configuration:\s*$", RegexOptions.Compiled);

    /// <summary>The text to save, one "\n" after each line, without the vendor's volatile lines and the blank lines before the first kept one.</summary>
    public static NormalizedConfig Normalize(Vendor vendor, string text)
    {
        var drop = vendor switch { Vendor.CiscoIos => CiscoDrop, Vendor.Fortinet => FortiDrop, _ => ArubaDrop };
        string by = "", at = "";
        var kept = new List<string>();
        foreach (var line in ConfigDiff.SplitLines(text))
        {
            if (vendor == Vendor.CiscoIos && CiscoLastChange.Match(line) is { Success: true } c)
                (at, by) = (c.Groups["at"].Value, c.Groups["by"].Value);
            else if (vendor == Vendor.Fortinet && FortiUser.Match(line) is { Success: true } f)
                by = f.Groups["by"].Value;
            if (drop.IsMatch(line) || (kept.Count == 0 && line.Trim().Length == 0))
                continue;
            kept.Add(line);
        }
        return new NormalizedConfig(kept.Count == 0 ? "" : string.Join("\n", kept) + "\n", by, at);
    }
}
