/*
 * One recent-repository entry, as written to and read back from the recent-list file.
 */
namespace TheGit.Models;

/// <summary>Represents one entry in the recently-opened repository list.</summary>
public sealed class RecentRepo
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public string Branch { get; init; } = string.Empty;
    /// <summary>
    /// Written and parsed as an invariant-culture integer; a missing or unparsable value loads as
    /// 0.
    /// </summary>
    public long LastOpened { get; init; }
}
