namespace SwitchKeep.Core.Devices;

// SKELETON: to be written (issue 4).
public static class SecretMasker
{
    public static string MaskText(string text) => throw new NotImplementedException();
    public static string[] MaskLines(IReadOnlyList<string> lines) => throw new NotImplementedException();
}
