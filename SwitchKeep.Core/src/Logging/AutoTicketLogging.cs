using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace SwitchKeep.Core.Logging;

/// <summary>
/// Sends each error SwitchKeep logs (level Error and above) to SOLMEVIO's AutoTicket service, so the
/// bug gets fixed: the message and where in the program it happened, masked as the About tab promises.
/// The service's address is the SWITCHKEEP_AUTOTICKET_URL environment variable; with none set,
/// nothing is sent.
/// </summary>
public static class AutoTicketLogging
{
    public static LoggerConfiguration AddAutoTicket(LoggerConfiguration configuration, string appName, string appVersion) =>
        Environment.GetEnvironmentVariable("SWITCHKEEP_AUTOTICKET_URL") is { Length: > 0 } url
            ? configuration.WriteTo.Sink(new AutoTicketSink(url, appName, appVersion), LogEventLevel.Error)
            : configuration;

    /// <summary>The running program's version without build metadata, "?" when it has none.</summary>
    public static string CurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AutoTicketLogging).Assembly;
        return (assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3)
            ?? "?").Split('+')[0];
    }

    /// <summary>
    /// Hides what the report must not carry: passwords, secrets and keys (the value after the word),
    /// e-mail addresses, and the user name in file paths.
    /// </summary>
    private static string Mask(string text)
    {
        text = Regex.Replace(text, @"[\w.+-]+@[\w-]+(\.[\w-]+)+", "***@***");
        text = Regex.Replace(text,
            @"(?i)\b(password|passwd|pwd|secret|psksecret|key|token|community)\b(\s*[=:]\s*|\s+(\d\s+)?)(""[^""]*""|'[^']*'|[^\s,;]+)",
            "$1$2***");
        text = Regex.Replace(text, @"(?i)([\\/](Users|home|Documents and Settings)[\\/])[^\\/\r\n]+", "$1***");
        // The user's own name also where the profile lies elsewhere (/root, a domain folder).
        return Environment.UserName is { Length: > 0 } user
            ? Regex.Replace(text, @"(?i)(?<=[\\/])" + Regex.Escape(user) + @"(?=[\\/]|\s|$)", "***")
            : text;
    }

    /// <summary>
    /// Each error is posted on its own task so logging never waits on the network. Disposing (at
    /// Log.CloseAndFlush) waits a few seconds at most for the sends still under way.
    /// </summary>
    private sealed class AutoTicketSink(string url, string appName, string appVersion) : ILogEventSink, IDisposable
    {
        private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(5) };
        private readonly List<Task> _sending = new();

        public void Emit(LogEvent logEvent)
        {
            var report = JsonSerializer.Serialize(new
            {
                app = appName,
                version = appVersion,
                level = logEvent.Level.ToString(),
                timeUtc = logEvent.Timestamp.UtcDateTime,
                message = Mask(logEvent.RenderMessage()),
                error = logEvent.Exception is { } ex ? Mask(ex.ToString()) : null,
            });
            lock (_sending)
            {
                _sending.RemoveAll(t => t.IsCompleted);
                _sending.Add(Task.Run(() => SendAsync(report)));
            }
        }

        private async Task SendAsync(string report)
        {
            try
            {
                using var answer = await _client.PostAsync(url, new StringContent(report, Encoding.UTF8, "application/json"));
                if (!answer.IsSuccessStatusCode)
                    SelfLog.WriteLine("AutoTicket refused the report: {0}", answer.StatusCode);
            }
            catch (Exception ex)
            {
                // A report that cannot be sent is lost: the error itself is in the log file.
                SelfLog.WriteLine("AutoTicket send failed: {0}", ex.Message);
            }
        }

        public void Dispose()
        {
            Task[] sending;
            lock (_sending) sending = _sending.ToArray();
            Task.WaitAll(sending, TimeSpan.FromSeconds(3));
            _client.Dispose();
        }
    }
}
