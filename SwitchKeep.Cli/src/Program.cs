/*
 * Sets up logging, runs the CLI with the console streams and returns its exit code; an unhandled
 * exception is logged and becomes exit code 2, and logs are flushed before exit.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Events;

using SwitchKeep.Cli;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Logging;

// I/O and permission failures during setup are ignored, leaving the default logger, so the command
// still runs.
try
{
    Paths.EnsureAll();

    Log.Logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Async(a => a.File(
                Path.Combine(Paths.LogDir, "SwitchKeep-cli-.log"),
                LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                rollOnFileSizeLimit: false,
                fileSizeLimitBytes: 1_073_741_824),
                bufferSize: 10000, blockWhenFull: false)
        , appName: "SwitchKeep_Cli", appVersion: AutoTicketLogging.CurrentVersion()).CreateLogger();
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
}

try
{
    return await CliApp.RunAsync(args, Console.Out, Console.Error);
}
catch (Exception ex)
{
    Log.Error(ex, "CLI.Command failed");
    Console.Error.WriteLine("SwitchKeep stopped because of an unexpected error. It has been reported to SOLMEVIO.");
    return 2;
}
finally
{
    // Flushes the async buffer so queued events, including a failure logged above, are written
    // before exit.
    Log.CloseAndFlush();
}
