using System.Text;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Devices;

namespace SwitchKeep.Core.Backup;

/// <summary>Builds the one alert summarising a backup run, and the code that sends it.</summary>
public static class Alerts
{
    /// <summary>A device with a huge change must not produce a mail that is hundreds of kilobytes. The full text is in SwitchKeep, this is only the notification.</summary>
    public const int MaxDiffLinesPerDevice = 400;

    /// <summary>True when a backup needs administrator attention.</summary>
    public static bool IsAlertWorthy(BackupOutcome o) => o.Status is BackupStatus.Changed or BackupStatus.Failed;

    /// <summary>The subject line and plain-text body of the alert mail.</summary>
    public static (string Subject, string Body) Build(IReadOnlyList<BackupOutcome> outcomes)
    {
        // Only Changed and Failed outcomes appear in the mail. Every other status is left out.
        var changed = outcomes.Where(o => o.Status == BackupStatus.Changed).ToList();
        var failed = outcomes.Where(o => o.Status == BackupStatus.Failed).ToList();

        // For example: "SwitchKeep: 2 device(s) changed, 1 backup(s) failed". A part with a zero
        // count is dropped.
        var subject = "SwitchKeep: " + string.Join(", ", new[]
        {
            changed.Count > 0 ? $"{changed.Count} device(s) changed" : null,
            failed.Count > 0 ? $"{failed.Count} backup(s) failed" : null,
        }.Where(x => x != null));

        var body = new StringBuilder();
        foreach (var o in changed)
        {
            body.AppendLine($"== {o.Device.DisplayName} ({o.Device.Host}) changed ==");
            body.AppendLine(o.Message);
            if (o.Version?.AuditText is { Length: > 0 })
                body.AppendLine("Device log: " + SecretMasker.MaskText(o.Version.AuditText).Replace("\n", " | "));
            if (o.Diff is { } d)
                body.AppendLine().Append(Cap(ConfigDiff.ToUnified(d)));
            body.AppendLine();
        }
        foreach (var o in failed)
            body.AppendLine($"== {o.Device.DisplayName} ({o.Device.Host}) backup FAILED ==\n{o.Message}\n");
        body.AppendLine("Open SwitchKeep to see every version and copy the old settings back.");

        return (subject, body.ToString());
    }

    static string Cap(string unified)
    {
        var lines = unified.Split('\n');
        // Text ending in "\n" splits into one extra empty element, hence the +1. For example, 500
        // lines give 501 elements: 400 are kept and "100 more line(s)" is added.
        if (lines.Length <= MaxDiffLinesPerDevice + 1)
            return unified;
        return string.Join("\n", lines.Take(MaxDiffLinesPerDevice))
            + $"\n... {lines.Length - 1 - MaxDiffLinesPerDevice} more line(s) not shown. Open SwitchKeep for the full difference.\n";
    }

    /// <summary>
    /// Queues an alert mail that has not gone out, then tries every queued mail in order, oldest first. Returns a message explaining a failure, or null when every mail went out or there is nothing to send.
    /// </summary>
    public static async Task<string?> SendAsync(
        IMailSender sender, AlertSettings settings, string? smtpPassword,
        IReadOnlyList<BackupOutcome> outcomes, CancellationToken ct,
        PendingAlerts? pending = null)
    {
        // With mail not configured, nothing is sent and the queue is left as it is.
        if (!settings.MailConfigured)
            return null;

        var worthy = outcomes.Any(IsAlertWorthy);
        var queued = pending?.Load() ?? new List<PendingAlerts.Entry>();
        if (!worthy && queued.Count == 0)
            return null;

        try
        {
            // Each queued mail is removed only after it went out. The first failure stops the
            // loop, and that mail and all later ones stay queued.
            foreach (var old in queued.ToList())
            {
                await sender.SendAsync(settings, smtpPassword,
                    "[delayed] " + old.Subject,
                    "This alert could not be sent at " + old.CreatedUtc.ToLocalTime().ToString("g")
                    + " and is sent now.\n\n" + old.Body, ct);
                // pending is not null here, since queued can only have entries when pending
                // supplied them.
                pending!.Remove(old);
            }

            if (!worthy)
                return null;
            var (subject, body) = Build(outcomes);
            try
            {
                await sender.SendAsync(settings, smtpPassword, subject, body, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The alert is queued before rethrowing, so the outer catch finds it by body and
                // does not queue it twice.
                pending?.Add(subject, body);
                throw;
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            // This also queues the new alert when an older queued mail failed first and the new
            // one was never tried. Comparing bodies prevents a duplicate.
            if (worthy && pending is not null && pending.Load().All(p => p.Body != Build(outcomes).Body))
            {
                var (subject, body) = Build(outcomes);
                pending.Add(subject, body);
            }
            Serilog.Log.Warning(e, "Alert mail could not be sent");
            // Every failure except cancellation ends here as a message, not an exception.
            return "The alert mail could not be sent" + (pending != null ? " (it is kept and tried again at the next backup)" : "") + ": " + e.Message;
        }
    }
}
