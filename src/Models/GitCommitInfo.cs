/*
 * Immutable commit record filled by the log reader, with a shortened id and date text derived from
 * its stored values.
 */
using System.Collections.Generic;
using System.Globalization;

namespace TheGit.Models;

/// <summary>
/// Represents a git commit in the log.
/// </summary>
public sealed class GitCommitInfo
{
    public required string Oid { get; init; }
    /// <summary>
    /// First seven characters of the id, or the whole id when it is shorter.
    /// </summary>
    public string ShortOid => Oid.Length >= 7 ? Oid[..7] : Oid;
    public required string Message { get; init; }
    public required string AuthorName { get; init; }
    public required string AuthorEmail { get; init; }
    public long Timestamp { get; init; }
    public List<string> ParentOids { get; init; } = new();

    /// <summary>Human-readable date string.</summary>
    public string DateString
    {
        get
        {
            // A timestamp outside the range DateTimeOffset accepts falls back to the raw number.
            try
            {
                // Timestamp holds Unix seconds and is shown in the machine's local time zone; for
                // example, 0 becomes 1970-01-01 00:00:00 on a UTC machine.
                var dt = System.DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;
                return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (System.ArgumentOutOfRangeException) { return Timestamp.ToString(CultureInfo.InvariantCulture); }
        }
    }
}
