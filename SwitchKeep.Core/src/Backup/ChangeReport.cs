using System.Net;
using System.Text;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;

namespace SwitchKeep.Core.Backup;

/// <summary>Builds the "what changed" report that is e-mailed and attached as HTML.
/// </summary>
/// <remarks>
/// A single inline-styled document with nothing external, so it renders the same in an
/// e-mail client and on disk. Every inserted or removed line is passed through the same
/// secret masker as the on-screen diff: a report must never put a password into a
/// mail box that nobody thinks of as secret.
/// </remarks>
public static class ChangeReport
{
    /// <summary>
    /// from is null when the device has no earlier version; to must be set, since its capture time
    /// and device-reported fields are read unconditionally.
    /// </summary>
    public static string Build(
        DeviceConfig device,
        VersionInfo from,
        VersionInfo to,
        DiffResult diff,
        DateTime generatedLocal)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>SwitchKeep change report: ")
          .Append(E(device.DisplayName))
          .Append("</title>");
        sb.Append("<style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#1b2430}")
          .Append("h1{font-size:20px}table{border-collapse:collapse}td{padding:2px 10px 2px 0;vertical-align:top}")
          .Append("pre{font:12px/1.4 Consolas,monospace;background:#f6f8fa;padding:12px;border:1px solid #d8dee4;overflow:auto}")
          .Append(".a{background:#e6ffec}.r{background:#ffebe9}.meta{color:#57606a}")
          .Append("</style></head><body>");

        sb.Append("<h1>Configuration change: ").Append(E(device.DisplayName)).Append("</h1><table>");
        Meta("Device", $"{device.DisplayName} ({device.Host}), {VendorProfile.For(device.Vendor).DisplayName}");
        Meta("Compared", (from is null ? "(nothing before)" : from.CapturedUtc.ToLocalTime().ToString("g")) + "  ->  " + to.CapturedUtc.ToLocalTime().ToString("g"));
        Meta("Lines", $"{diff.Added} added, {diff.Removed} removed");
        if (to.ChangedBy.Length > 0)
            Meta("Changed by (as reported by the device)", to.ChangedBy + (to.ChangedAtText.Length > 0 ? " at " + to.ChangedAtText : ""));
        if (to.AuditText.Length > 0)
            Meta("Device log", SecretMasker.MaskText(to.AuditText).Replace("\n", " | "));
        Meta("Report created", generatedLocal.ToString("g") + " by SwitchKeep. Passwords, keys and community strings are masked.");
        sb.Append("</table>");

        sb.Append("<pre>");
        // masked is indexed with the same i as diff.Lines, so both lists must have the same order
        // and length.
        var masked = ConfigDiff.MaskedTexts(diff);
        for (int i = 0; i < diff.Lines.Count; i++)
        {
            var line = diff.Lines[i];
            // Only changes are listed: the report has no context lines.
            if (line.Kind == DiffKind.Same) continue;
            // Masked first, then HTML-encoded, so a config line containing < or & cannot break the
            // markup.
            var text = E(masked[i]);
            sb.Append(line.Kind == DiffKind.Added ? "<span class=\"a\">+ " : "<span class=\"r\">- ")
              .Append(text)
              .Append("</span>\n");
        }
        sb.Append("</pre></body></html>");
        return sb.ToString();

        // Both key and value are encoded, so a device name or reported user cannot inject markup
        // into the mail.
        void Meta(string k, string v)
            => sb.Append("<tr><td class=\"meta\">").Append(E(k)).Append("</td><td>").Append(E(v)).Append("</td></tr>");
    }

    internal static string E(string s) => WebUtility.HtmlEncode(s);
}
