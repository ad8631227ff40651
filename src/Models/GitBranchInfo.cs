/*
 * Immutable name-and-id records for a branch or a tag, with the target object id stored as hex
 * text.
 */
namespace TheGit.Models;

public sealed class GitBranchInfo
{
    public required string Name { get; init; }
    /// <summary>
    /// Empty when the branch has no tip commit.
    /// </summary>
    public required string Oid { get; init; }
    public bool IsHead { get; init; }
    public bool IsRemote { get; init; }
}

public sealed class GitTagInfo
{
    public required string Name { get; init; }
    public required string Oid { get; init; }
}
