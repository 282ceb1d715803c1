namespace SwitchKeep.Core.Devices;

/// <summary>Kind of a line in a comparison of two configurations.</summary>
public enum DiffKind
{
    /// <summary>
    /// Same is 0, so a default DiffKind means an unchanged line.
    /// </summary>
    Same,
    Added,
    Removed
}
