using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Backup;

/// <summary>Decides which "your license changed" notice the app owes the user, once.</summary>
/// <remarks>
/// The most consequential thing the app does to a paying user is drop them to the free
/// edition and remove most of their config history, so that change is announced once
/// instead of showing up only as a prune count in a log.
/// </remarks>
public static class LicenseNotices
{
    /// <summary>
    /// These strings are stored in NoticesShown and matched exactly. Changing one leaves earlier
    /// stored flags unrecognised.
    /// </summary>
    public const string TrialEnding  = "trial-ending";
    public const string WasPaid      = "was-paid";
    public const string FreeRules    = "free-rules";

    /// <summary>Days before the end of the trial from which its notice is shown.</summary>
    public const int WarnDays = 2;

    public const string FreeRulesText =
        "The trial or license has ended, so SwitchKeep is back on the free edition: " +
        "3 devices, newest version only. Devices beyond the third are kept in your list " +
        "but skipped, older saved versions are removed at the next backup, and your " +
        "settings stay as they are. Start a new plan any time to switch the paid " +
        "features back on.";

    /// <summary>
    /// A negative day count is shown as 0.
    /// </summary>
    public static string TrialEndingText(int daysLeft)
        => $"Your SwitchKeep trial ends in {Math.Max(0, daysLeft)} day(s). After that the " +
           "app returns to the free edition: 3 devices, newest version only, older versions " +
           "are removed at the next backup. Buy a plan to keep the paid features.";

    /// <summary>
    /// The notice to show right now, its seen-flag added to <paramref name="s"/>; null
    /// when there is nothing new to say.
    /// </summary>
    public static string? Next(AppSettings s, bool paid, bool trialActive, int trialDaysRemaining)
    {
        // Settings without the list get an empty one, so the lookups below never see null.
        s.NoticesShown ??= [];

        if (paid)
        {
            // A live license always clears the downgrade flag: a free-rules notice next
            // to an active license is a false alarm.
            if (!s.NoticesShown.Contains(WasPaid)) s.NoticesShown.Add(WasPaid);
            s.NoticesShown.Remove(FreeRules);
            // Clearing the flag once no trial is active lets a later trial warn again.
            if (!trialActive) { s.NoticesShown.Remove(TrialEnding); return null; }
            // Shown once per trial, at 2 days left or fewer, including 0 and negative counts.
            if (trialDaysRemaining <= WarnDays && !s.NoticesShown.Contains(TrialEnding))
            {
                s.NoticesShown.Add(TrialEnding);
                return TrialEndingText(trialDaysRemaining);
            }
        }
        else if (s.NoticesShown.Contains(WasPaid) && !s.NoticesShown.Contains(FreeRules))
        {
            // Replace, do not just show: "was paid" is dropped so the notice is not
            // shown again.
            s.NoticesShown.Remove(WasPaid);
            s.NoticesShown.Add(FreeRules);
            return FreeRulesText;
        }
        return null;
    }
}
