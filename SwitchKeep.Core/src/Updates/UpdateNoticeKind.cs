namespace SwitchKeep.Core.Updates;

/// <summary>Why the main GUI warns that a new version is out.</summary>
public enum UpdateNoticeKind
{
    /// <summary>A newer version can be downloaded and works with your license.</summary>
    NewVersion,

    /// <summary>A newer version exists but your license blocks it — you need to renew it.</summary>
    Ratchet
}
