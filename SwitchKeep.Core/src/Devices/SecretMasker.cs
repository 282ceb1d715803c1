using System.Text.RegularExpressions;

namespace SwitchKeep.Core.Devices;

/// <summary>
/// Hides passwords, secrets, keys and community strings in the forms Cisco IOS, ArubaOS-Switch and FortiOS
/// print them, keeping the rest of the line, so a masked line still says what was set where.
/// </summary>
/// <remarks>
/// The rules of all three vendors apply to every line: the callers (search, mail, report, show) don't say
/// which vendor a text is from, and no rule of one vendor matches an ordinary line of another.
/// </remarks>
public static class SecretMasker
{
    /// <summary>What stands where a secret was. Not a valid value on any of the devices, so a masked line pasted back fails instead of setting it.</summary>
    public const string Mask = "<hidden>";

    // The secret itself, quoted (the quotes stay) or a single word.
    private const string Value = @"(?:""(?<s>[^""]*)""|(?<s>[^\s""]\S*))";
    // The encryption type before a Cisco secret ("password 7 ...", "secret 5 ...").
    private const string Type = @"(?:[0-9]\s+)?";

    // Only lines holding one of these words can hold a secret; the rest skip the rules below (a plain search
    // is several times faster than a regular expression here, and configurations run to 100,000s of lines).
    private static readonly string[] Candidates = ["secret", "passw", "key", "community", "md5", "auth", "priv", "enc"];

    private static readonly Regex[] Rules = new[]
    {
        // Cisco: "password 7 ...", "secret 5 ...", "key 7 ...", "key-string 7 ..." wherever they stand.
        @"\b(?:password|secret|key|key-string)\s+[0-9]\s+(?<s>(?!md5\b)\S+)",
        // Cisco: "enable secret ...", "username admin privilege 15 secret ...".
        @"^\s*(?:enable|username\s.*?)\s(?:secret|password)\s+" + Type + @"(?<s>\S+)",
        // Cisco: a line's own password (" password cisco"); not ArubaOS-Switch's "password manager".
        @"^\s*password\s+" + Type + @"(?<s>(?!(?:manager|operator|port-access|all)\s*$)\S+)\s*$",
        // ArubaOS-Switch: password manager user-name "admin" sha1 "..." / plaintext "...".
        @"^\s*password\s+\S+.*?\s(?:sha1|plaintext)\s+" + Value,
        // TACACS+ and RADIUS server keys, "crypto isakmp key ... address", "pre-shared-key address ... key ...".
        @"\b(?:tacacs-server|radius-server|isakmp|pre-shared-key)\b.*?\skey\s+" + Type + Value,
        // A key inside a server or key-chain block (" key 7 ...", " key-string ..."); not a key chain's "key 1".
        @"^\s+key(?:-string)?\s+" + Type + @"(?<s>(?!\d+\s*$)\S+)\s*$",
        @"\bkey-string\s+" + Type + @"(?<s>\S+)",
        @"\bsnmp-server\s+community\s+" + Value,
        @"\bpre-shared-key\s+(?:(?:local|remote)\s+)?" + Type + @"(?<s>(?!address\b)\S+)",
        // OSPF/NTP keys ("message-digest-key 1 md5 7 ...", "authentication-key 1 md5 ... 7") and SNMPv3 users.
        @"\bmd5\s+" + Type + @"(?<s>\S+)",
        @"\b(?:auth|priv)\s+(?:sha\d*|des|3des|aes(?:\s+\d+)?)\s+" + Value,
        // FortiOS: every "ENC ..." value, and set password/passwd/psksecret/secret/key in clear.
        @"\bENC\s+(?<s>\S+)",
        @"^\s*set\s+(?:[\w-]*-)?(?:password|passwd|psksecret|secret|key)\s+(?:ENC\s+)?" + Value,
    }.Select(p => new Regex(p, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToArray();

    // FortiOS prints a private key as a quoted block over many lines: set private-key "-----BEGIN ... -----END ...-----"
    private static readonly Regex KeyBlockStart = new(@"^\s*set\s+\S*private-key\s+""[^""]*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>The text with every secret replaced by <see cref="Mask"/>; line breaks as they were.</summary>
    public static string MaskText(string text)
    {
        var lines = text.Split('\n');
        return string.Join("\n", MaskLines(lines));
    }

    /// <summary>Exactly one masked line for each line given, in the same order (callers index both with the same number).</summary>
    public static string[] MaskLines(IReadOnlyList<string> lines)
    {
        var result = new string[lines.Count];
        var inKey = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (inKey)
            {
                // The block's lines are all secret, up to the closing quote.
                var quote = line.IndexOf('"');
                inKey = quote < 0;
                result[i] = inKey ? Mask : Mask + line[quote..];
            }
            else if (KeyBlockStart.IsMatch(line))
            {
                inKey = true;
                result[i] = line[..(line.IndexOf('"') + 1)] + Mask;
            }
            else
                result[i] = Candidates.Any(line.ToLowerInvariant().Contains) ? MaskLine(line) : line;
        }
        return result;
    }

    private static string MaskLine(string line)
    {
        foreach (var rule in Rules)
            line = rule.Replace(line, m =>
            {
                var s = m.Groups["s"];
                return m.Value[..(s.Index - m.Index)] + Mask + m.Value[(s.Index - m.Index + s.Length)..];
            });
        return line;
    }
}
