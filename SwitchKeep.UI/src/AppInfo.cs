/*
 * Supplies two things shown to the user: the product version and a fixed text saying what data
 * leaves the computer. The version is worked out once, from the assembly's own attributes.
 */
using System.Reflection;

namespace SwitchKeep.UI;

/// <summary>
/// What the program tells the person running it.
/// </summary>
internal static class AppInfo
{
    /// <summary>
    /// Computed once, the first time the class is used, and the same string is returned for the
    /// rest of the process.
    /// </summary>
    public static string Version { get; } = ProductVersion();

    /// <summary>
    /// What leaves this computer without the person asking for a backup.
    /// </summary>
    public const string Disclosure =
        "What SwitchKeep sends off this computer: to the SOLMEVIO licensing server, when you start "
        + "a trial, activate a key, or about every 12 hours to confirm the license is still "
        + "valid: the license key, your email address (trial and activation), a hashed machine "
        + "id, the product name and version. When SwitchKeep itself fails, the error (its "
        + "message and where in the program it happened, with passwords, e-mail addresses and "
        + "the Windows user name in file paths masked; the error text can still name a device "
        + "SwitchKeep was backing up) is sent to SOLMEVIO's AutoTicket service (bugreports.example) so "
        + "the bug gets fixed; this is always on and cannot be switched off. The update check asks "
        + "SOLMEVIO's Ratchet service whether a newer version exists (the version number only); an "
        + "administrator's DisableUpdateChecks policy turns that off. Nothing else leaves this "
        + "computer: SwitchKeep connects only to the network devices you add (and, if you set it "
        + "up, to your own mail server), runs read-only show commands, and the saved "
        + "configurations, history and passwords stay on this computer. Device configurations "
        + "are never sent to SOLMEVIO, and are never written to the error log.";

    private static string ProductVersion()
    {
        // The "?" fallback means the Split below never sees null, so callers always get a
        // non-empty string.
        string version =
            typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion
            ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3)
            ?? "?";

        // Do not show build metadata to the person.
        return version.Split('+')[0];
    }
}
