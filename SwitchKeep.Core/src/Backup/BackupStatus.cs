namespace SwitchKeep.Core.Backup;

/// <summary>Outcome of a device backup.</summary>
public enum BackupStatus
{
    /// <summary>
    /// First is 0, so a default BackupStatus reads as First.
    /// </summary>
    First,
    Unchanged,
    Changed,
    Failed,
    Skipped
}
