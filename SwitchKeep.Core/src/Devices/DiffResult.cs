namespace SwitchKeep.Core.Devices;

/// <summary>One line of a comparison, with whether it was kept, added or removed.</summary>
public sealed record DiffLine(DiffKind Kind, string Text);

/// <summary>The comparison of two configurations: every line in document order, and how many changed.</summary>
public sealed class DiffResult(IReadOnlyList<DiffLine> lines)
{
    /// <summary>Unchanged, removed and added lines in the order they appear, removed lines before the added ones that replace them.</summary>
    public IReadOnlyList<DiffLine> Lines { get; } = lines;

    /// <summary>Lines only in the newer text.</summary>
    public int Added { get; } = lines.Count(l => l.Kind == DiffKind.Added);

    /// <summary>Lines only in the older text.</summary>
    public int Removed { get; } = lines.Count(l => l.Kind == DiffKind.Removed);
}
