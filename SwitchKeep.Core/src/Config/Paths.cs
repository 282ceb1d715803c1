/*
 * Resolves each data location from one root: the SWITCHKEEP_DATA variable when it is non-empty,
 * otherwise a per-user folder under local application data. Every property is recomputed on each
 * read, so a changed variable takes effect at once, and the same override also redirects the
 * licence folder.
 */
namespace SwitchKeep.Core.Config;

public static class Paths
{
    public static string Root => Environment.GetEnvironmentVariable("SWITCHKEEP_DATA") is { Length: > 0 } v
        ? v
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "SwitchKeep");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string CredentialFile => Path.Combine(Root, "credentials.dat");
    public static string PendingAlertsFile => Path.Combine(Root, "pending-alerts.json");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string ConfigDir => Path.Combine(Root, "Configs");
    public static string ReportDir => Path.Combine(Root, "Reports");
    /// <summary>Machine-wide licensing data, including the licence file.</summary>
    public static string LicenseDir => Environment.GetEnvironmentVariable("SWITCHKEEP_DATA") is { Length: > 0 } v
        ? Path.Combine(v, "License")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SwitchKeep", "License");
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    /// <summary>
    /// Creates the root, log, config, report and licence folders only, not the files;
    /// CreateDirectory leaves existing folders untouched, so repeated calls are fine.
    /// </summary>
    public static void EnsureAll()
    {
        foreach (var dir in new[] { Root, LogDir, ConfigDir, ReportDir, LicenseDir })
            Directory.CreateDirectory(dir);
    }
}
