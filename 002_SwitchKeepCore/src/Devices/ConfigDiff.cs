namespace SwitchKeep.Core.Devices;

// SKELETON: to be written (issue 4).
public static class ConfigDiff
{
    public static DiffResult Compute(string oldText, string newText) => throw new NotImplementedException();
    public static string ToUnified(DiffResult diff, bool mask = true) => throw new NotImplementedException();
    public static string[] MaskedTexts(DiffResult diff) => throw new NotImplementedException();
    public static string[] SplitLines(string text) => throw new NotImplementedException();
}
