/*
 * Diff result types: each DiffHunk holds one file's old and new paths and its lines, and each
 * DiffLine carries its text, kind and line numbers on each side.
 */
using System.Collections.Generic;

namespace TheGit.Models;

/// <summary>Represents one file's changed lines in a diff, from all of its sections.</summary>
public sealed class DiffHunk
{
    public string OldFile { get; init; } = string.Empty;
    public string NewFile { get; init; } = string.Empty;
    public List<DiffLine> Lines { get; init; } = new();
}

public sealed class DiffLine
{
    public required string Content { get; init; }
    public DiffLineType Type { get; init; }
    /// <summary>
    /// 0 means the line does not exist on that side, as with added lines on the left and removed
    /// lines on the right.
    /// </summary>
    public int LeftLine { get; init; }
    public int RightLine { get; init; }
}

public enum DiffLineType : byte
{
    Unchanged,
    Added,
    Removed
}
