// Stand-in for the maker's licensing client library, which can't be had. The licence server
// is not rebuilt: every trial, activation and revalidation is refused, so this client never
// holds a licence or a trial and SwitchKeep always runs as the free edition. No file, setting,
// date or caller can change that. Only the members SwitchKeep calls.
namespace SOLMEVIO.Tools.Licensing;

/// <summary>The licensing client: what the licence server last granted this computer.</summary>
/// <param name="stateFile">Where the server's last answer is kept, so a short-lived
/// process knows when the server was last asked.</param>
public sealed class LicenseClient(string stateFile)
{
    // Nothing is ever granted: the server stand-in refuses every request.
    public bool IsLicensed => false;
    public bool IsTrialActive => false;
    public int? TrialDaysRemaining => null;
    /// <summary>The plan's device limit; null when there is none.</summary>
    public int? DeviceLimit => null;
    public string StatusText => "No license or trial is active on this computer.";

    /// <summary>When the licence server last answered, from any process on this computer.</summary>
    public DateTime? LastCheckedUtc => File.Exists(stateFile) ? File.GetLastWriteTimeUtc(stateFile) : null;

    public Task<(bool Ok, string Message)> StartTrialAsync(string email) =>
        Ask("The license server refused the trial for " + email + ".");

    public Task<(bool Ok, string Message)> ActivateAsync(string key, string email) =>
        Ask("The license server refused to activate this key for " + email + ".");

    public Task<(bool Ok, string Message)> RevalidateAsync() =>
        Ask("The license server did not confirm the license.");

    private Task<(bool Ok, string Message)> Ask(string refusal)
    {
        var message = refusal + " SwitchKeep stays on the free edition.";
        Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
        File.WriteAllText(stateFile, DateTime.UtcNow.ToString("o") + " " + message);
        return Task.FromResult((false, message));
    }
}
