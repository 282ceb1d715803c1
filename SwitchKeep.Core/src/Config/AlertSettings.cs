using System.Text.Json.Serialization;

namespace SwitchKeep.Core.Config;

/// <summary>How SwitchKeep tells an administrator that a device's configuration changed or a backup failed.</summary>
public sealed class AlertSettings
{
    public bool TrayAlerts { get; set; } = true;
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string SmtpUser { get; set; } = "";

    public string From { get; set; } = "";
    public string To { get; set; } = "";

    /// <summary>
    /// Mail goes out only when host, From and To are all non-empty. SmtpUser may stay empty, and
    /// then no credentials are sent.
    /// </summary>
    [JsonIgnore]
    public bool MailConfigured => SmtpHost.Length > 0 && From.Length > 0 && To.Length > 0;
}
