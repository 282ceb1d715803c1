namespace System.Runtime.CompilerServices;

/// <summary>
/// Array slices such as <c>args[1..]</c> compile to RuntimeHelpers.GetSubArray, which .NET Framework 4.8 does
/// not have; the compiler takes this one from the program's own assembly instead.
/// </summary>
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
