using SwitchKeep.Core.Config;

namespace SwitchKeep.Core.Devices;

// SKELETON: to be written (issue 4).
public sealed record NormalizedConfig(string Text, string ChangedBy, string ChangedAtText);

public static class ConfigNormalizer
{
    public static NormalizedConfig Normalize(Vendor vendor, string text) => throw new NotImplementedException();
}
