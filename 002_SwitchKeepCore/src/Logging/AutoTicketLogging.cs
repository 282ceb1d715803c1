using Serilog;

namespace SwitchKeep.Core.Logging;

// SKELETON: to be written (issue 6).
public static class AutoTicketLogging
{
    public static LoggerConfiguration AddAutoTicket(LoggerConfiguration configuration, string appName, string appVersion) => throw new NotImplementedException();
    public static string CurrentVersion() => throw new NotImplementedException();
}
