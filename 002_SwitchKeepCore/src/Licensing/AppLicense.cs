using SOLMEVIO.Tools.Licensing;

namespace SwitchKeep.Core.Licensing;

// SKELETON: to be written (issue 5).
public static class AppLicense
{
    public static LicenseClient Core { get; private set; } = null!;
    public static bool IsPaidEdition => throw new NotImplementedException();
    public static event Action? LicenseChanged;
    public static void Initialize() => throw new NotImplementedException();
    public static Task RevalidateIfDueAsync() => throw new NotImplementedException();
    public static string StatusText() => throw new NotImplementedException();
    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null) => throw new NotImplementedException();
    public static Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string>? progress = null) => throw new NotImplementedException();
    public static Task<bool> RefreshAsync() => throw new NotImplementedException();
}
