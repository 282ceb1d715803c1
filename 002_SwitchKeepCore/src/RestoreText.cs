using SwitchKeep.Core.Config;

namespace SwitchKeep.Core;

// SKELETON: to be written (issue 4).
public static class RestoreText
{
    public static string Build(DeviceConfig device, string whenText, string olderText, string currentText) => throw new NotImplementedException();
}
