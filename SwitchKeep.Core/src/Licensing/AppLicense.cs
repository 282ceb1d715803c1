using SOLMEVIO.Tools.Licensing;
using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Licensing;

/// <summary>The licence state the paid features depend on: a valid licence or an active
/// trial, as the licensing client holds it.</summary>
public static class AppLicense
{
    /// <summary>How often a held licence or trial is confirmed with the licence server.</summary>
    private static readonly TimeSpan RevalidateEvery = TimeSpan.FromHours(12);

    // The state last announced, so LicenseChanged fires only on a real change.
    private static string _seen = "";

    /// <summary>The licensing client; set by <see cref="Initialize"/>.</summary>
    public static LicenseClient Core { get; private set; } = null!;

    /// <summary>A valid licence or an active trial.</summary>
    public static bool IsPaidEdition => Core.IsLicensed || Core.IsTrialActive;

    /// <summary>Raised when the licence state changes.</summary>
    public static event Action? LicenseChanged;

    /// <summary>Loads the licence state kept for this computer (under SWITCHKEEP_DATA when set).</summary>
    public static void Initialize()
    {
        Core = new LicenseClient(Paths.LicenseFile);
        _seen = State();
    }

    /// <summary>Confirms a held licence or trial with the server when the last answer is
    /// about 12 hours old. The free edition has nothing to confirm.</summary>
    public static async Task RevalidateIfDueAsync()
    {
        if (!IsPaidEdition || DateTime.UtcNow - Core.LastCheckedUtc < RevalidateEvery) return;
        await Core.RevalidateAsync();
        Changed();
    }

    public static string StatusText() => Core.StatusText;

    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null) =>
        AskAsync(() => Core.StartTrialAsync(email), progress);

    public static Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string>? progress = null) =>
        AskAsync(() => Core.ActivateAsync(key, email), progress);

    /// <summary>True when the state changed since it was last seen, for example a trial that
    /// ran out or a licence activated in the License tab.</summary>
    public static Task<bool> RefreshAsync() => Task.FromResult(Changed());

    private static async Task<(bool Ok, string Message)> AskAsync(Func<Task<(bool Ok, string Message)>> request, Action<string>? progress)
    {
        progress?.Invoke("Asking the license server...");
        var answer = await request();
        Changed();
        return answer;
    }

    private static string State() => IsPaidEdition + " " + Core.StatusText;

    private static bool Changed()
    {
        var now = State();
        if (now == _seen) return false;
        _seen = now;
        LicenseChanged?.Invoke();
        return true;
    }
}
