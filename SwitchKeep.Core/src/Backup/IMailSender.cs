using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Backup;

/// <summary>Sends the notification mails. One message per call.</summary>
public interface IMailSender
{
    /// <summary>Sends <paramref name="body"/> to the recipients in <paramref name="settings"/>.</summary>
    Task SendAsync(AlertSettings settings, string smtpPassword, string subject, string body, CancellationToken ct);
}
