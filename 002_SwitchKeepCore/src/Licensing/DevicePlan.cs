namespace SwitchKeep.Core.Licensing;

// SKELETON: to be written (issue 5).
public static class DevicePlan
{
    public static int? Current() => throw new NotImplementedException();
    public static string? Problem(int? limit, int deviceCount, bool paid) => throw new NotImplementedException();
}
