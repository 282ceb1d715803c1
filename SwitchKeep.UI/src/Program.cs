/*
 * Starts the SwitchKeep window: notes --tray, creates the data folders and a daily file log (plus
 * error reports when SWITCHKEEP_AUTOTICKET_URL is set), then loads the licence state and runs
 * MainForm until it closes. Logging is set up first so a start failure can be logged before the
 * message box.
 */
using Serilog;
using Serilog.Events;
using SwitchKeep.Core.Config;
using SwitchKeep.Core.Licensing;
using SwitchKeep.Core.Logging;

namespace SwitchKeep.UI;

/// <summary>Starts the window.</summary>
internal static class Program
{
    /// <summary>True when started with --tray (at login): the window hides once it is shown.</summary>
    public static bool StartInTray { get; private set; }

    /// <summary>
    /// Windows Forms needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        StartInTray = args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

        // If folders or log files can't be created, logging stays silent and the window still opens.
        try
        {
            Paths.EnsureAll();

            // MinimumLevel.Information drops Debug and Verbose before the file sink; with
            // blockWhenFull false, a full 10000-event buffer drops events instead of stalling the
            // caller.
            Log.Logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.Async(a => a.File(
                        Path.Combine(Paths.LogDir, "SwitchKeep-ui-.log"),
                        LogEventLevel.Verbose,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 14,
                        rollOnFileSizeLimit: false,
                        fileSizeLimitBytes: 1_073_741_824),
                        bufferSize: 10000, blockWhenFull: false)
                , appName: "SwitchKeep_UI", appVersion: AutoTicketLogging.CurrentVersion()).CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        try
        {
            // The licence state the paid features depend on.
            AppLicense.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UI.Start failed");
            MessageBox.Show("SwitchKeep stopped because of an unexpected error. It has been reported to SOLMEVIO.",
                "SwitchKeep", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Flushes the async buffer and disposes the sinks, so AutoTicket waits up to 3 seconds
            // for reports still sending.
            Log.CloseAndFlush();
        }
    }
}
