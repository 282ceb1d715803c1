using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Backup;

/// <summary>Sends one plain-text mail through the SMTP server chosen in settings.</summary>
public sealed class SmtpMailSender : IMailSender
{
    public async Task SendAsync(AlertSettings s, string? smtpPassword, string subject, string body, CancellationToken ct)
    {
        // The timeout is in milliseconds: 30 000 is 30 s.
        using var client = new SmtpClient(s.SmtpHost, s.SmtpPort)
        {
            EnableSsl = s.SmtpSsl,
            Timeout = 30_000,
        };
        // With no user name the send is anonymous. A null password becomes an empty one.
        if (s.SmtpUser.Length > 0)
            client.Credentials = new NetworkCredential(s.SmtpUser, smtpPassword ?? "");
        // MailMessage takes a comma-separated recipient list, so "a@x;b@y" becomes "a@x,b@y".
        using var msg = new MailMessage(s.From, s.To.Replace(';', ','))
        {
            Subject = subject,
            Body = body,
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8,
        };
        try
        {
            // net48's SmtpClient takes no token, so the token cancels the send in progress instead.
            using (ct.Register(client.SendAsyncCancel))
                await client.SendMailAsync(msg);
        }
        catch (Exception e) when (e is SmtpException or IOException or SocketException or InvalidOperationException)
        {
            // These failures are rewrapped as IOException carrying the full cause chain.
            // Cancellation is not caught and passes through unchanged.
            throw new IOException(Describe(e, s), e);
        }
    }

    /// <summary>
    /// Turns the real cause into a sentence.
    /// A TLS handshake failure arrives as a wrapper with the actual reason — a protocol not enabled, an untrusted certificate — as the inner exception, and saying anything but the whole chain leaves the user with a sentence that names no cause and offers no fix.
    /// </summary>
    public static string Describe(Exception ex, AlertSettings s)
    {
        var parts = new List<string>();
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // A message repeated by a wrapper is shown once. Empty messages are skipped.
            if (e.Message.Length > 0 && !parts.Contains(e.Message))
                parts.Add(e.Message.TrimEnd());
            if (e.InnerException == null)
                break;
        }
        var text = string.Join(" ", parts);

        // EnableSsl on SmtpClient means STARTTLS, so port 465 with SSL on cannot complete the
        // handshake.
        if (s.SmtpPort == 465 && s.SmtpSsl)
            text += " Port 465 (implicit TLS) is not supported by SwitchKeep: use the server's STARTTLS port, usually 587.";

        return text;
    }
}
