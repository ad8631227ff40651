/*
 * One working-tree status entry; a path may appear twice, once staged and once unstaged, each with
 * its own change kind.
 */
namespace TheGit.Models;

/// <summary>Status of a single file in git diff/status output.</summary>
public sealed class GitFileStatus
{
    public required string Path { get; init; }
    public FileStatusType Status { get; init; }
    public bool Staged { get; init; }
}

public enum FileStatusType
{
    Modified,
    Added,
    Deleted,
    Renamed,
    /// <summary>
    /// Given only to files that are new in the working tree; files new in the index get Added.
    /// </summary>
    Untracked
}
