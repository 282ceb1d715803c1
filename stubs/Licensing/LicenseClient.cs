namespace SOLMEVIO.Tools.Licensing;

// SKELETON: to be written (issue 5).
public sealed class LicenseClient
{
    public bool IsTrialActive { get; }
    public int? TrialDaysRemaining { get; }
}
