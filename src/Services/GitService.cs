/*
 * Wraps one LibGit2Sharp repository for the UI. Open finds and opens a repository, and every other
 * member reads or changes that one repository, returning empty values or doing nothing while none
 * is open. The readers turn library objects into plain model types: branches, tags, commits and
 * file statuses. The three diff methods all pass a patch through ExtractHunks to get per-file line
 * lists. The log and diff readers catch LibGit2SharpException and return empty results, while the
 * staging, discard, commit and branch methods let library exceptions propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using TheGit.Models;

namespace TheGit.Services;

/// <summary>
/// Wrapper around LibGit2Sharp providing a clean API for the WinUI front-end.
/// </summary>
public sealed class GitService : IDisposable
{
    /// <summary>
    /// The only state: null until Open succeeds, and replaced by each later successful Open.
    /// </summary>
    private Repository? _repo;

    public bool IsOpen => _repo != null;

    /// <summary>
    /// Working directory without its trailing separator, so C:\src\app\ gives C:\src\app; empty
    /// when no repository is open or it has no working directory.
    /// </summary>
    public string WorkDir => _repo?.Info.WorkingDirectory?.TrimEnd(Path.DirectorySeparatorChar) ?? string.Empty;

    /// <summary>
    /// Last path segment of WorkDir, e.g. C:\src\app gives app; empty when WorkDir is empty.
    /// </summary>
    public string Name => Path.GetFileName(WorkDir.TrimEnd(Path.DirectorySeparatorChar));

    public string HeadBranch
    {
        get
        {
            if (_repo == null) return string.Empty;
            // If reading the head's name throws a library exception, a placeholder label is
            // returned instead.
            try { return _repo.Head.FriendlyName; }
            catch (LibGit2SharpException) { return "(no branch)"; }
        }
    }

    public string HeadOid
    {
        get
        {
            if (_repo == null) return string.Empty;
            // Tip is null before the first commit, which gives an empty string, as does any
            // library error.
            try { return _repo.Head.Tip?.Sha ?? string.Empty; }
            catch (LibGit2SharpException) { return string.Empty; }
        }
    }

    public bool Open(string path)
    {
        try
        {
            // Discover searches from the given path for a repository, so a folder inside a working
            // tree also works; null leaves the current repository untouched.
            var repopath = Repository.Discover(path);
            if (repopath == null) return false;
            // The previous repository is disposed only after the new repository has opened.
            var repo = new Repository(repopath);
            _repo?.Dispose();
            _repo = repo;
            return true;
        }
        catch (Exception) { return false; }
    }

    public List<GitBranchInfo> GetBranches()
    {
        if (_repo == null) return new();
        var result = new List<GitBranchInfo>();
        // Both local and remote-tracking branches are listed; callers tell them apart by IsRemote.
        foreach (var b in _repo.Branches)
        {
            result.Add(new GitBranchInfo
            {
                Name = b.FriendlyName,
                Oid = b.Tip?.Sha ?? string.Empty,
                IsHead = b.IsCurrentRepositoryHead,
                IsRemote = b.IsRemote
            });
        }
        return result;
    }

    public List<GitTagInfo> GetTags()
    {
        if (_repo == null) return new();
        return _repo.Tags.Select(t => new GitTagInfo
        {
            Name = t.FriendlyName,
            Oid = t.Target.Sha
        }).ToList();
    }

    public List<GitCommitInfo> GetLog(string? fromOid = null, int maxCount = 500)
    {
        if (_repo == null) return new();
        try
        {
            // Topological ordering keeps children before their parents, and Time orders commits by
            // date within that.
            var filter = new CommitFilter
            {
                SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time
            };

            // Start from the specified commit or from HEAD
            if (!string.IsNullOrEmpty(fromOid) && ObjectId.TryParse(fromOid, out var sha))
            {
                // An oid that does not parse, or that names something other than a commit, leaves
                // IncludeReachableFrom unset, so the library's default starting point is used.
                if (_repo.Lookup(sha) is Commit commit)
                    filter.IncludeReachableFrom = commit;
            }

            // Take caps the walk at maxCount commits, 500 by default. MessageShort keeps only the first
            // line of each message, and the author time becomes Unix seconds.
            return _repo.Commits.QueryBy(filter)
                .Take(maxCount)
                .Select(c => new GitCommitInfo
                {
                    Oid = c.Sha,
                    Message = c.MessageShort,
                    AuthorName = c.Author.Name,
                    AuthorEmail = c.Author.Email,
                    Timestamp = c.Author.When.ToUnixTimeSeconds(),
                    ParentOids = c.Parents.Select(p => p.Sha).ToList()
                })
                .ToList();
        }
        catch (LibGit2SharpException) { return new(); }
    }

    public List<GitFileStatus> GetWorkingTreeStatus()
    {
        if (_repo == null) return new();
        var result = new List<GitFileStatus>();
        // Untracked files are included, and untracked directories are expanded into their
        // individual files rather than shown as one folder entry.
        foreach (var entry in _repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true, RecurseUntrackedDirs = true }))
        {
            if (entry.State == FileStatus.Ignored) continue;

            // A file can be staged and then changed again in the working tree, so it may yield two
            // entries: one with Staged true and one with Staged false.
            if ((entry.State & (FileStatus.NewInIndex | FileStatus.ModifiedInIndex | FileStatus.DeletedFromIndex | FileStatus.RenamedInIndex)) != 0)
            {
                result.Add(new GitFileStatus { Path = entry.FilePath, Status = MapStatus(entry.State, true), Staged = true });
            }
            if ((entry.State & (FileStatus.NewInWorkdir | FileStatus.ModifiedInWorkdir | FileStatus.DeletedFromWorkdir | FileStatus.RenamedInWorkdir)) != 0)
            {
                result.Add(new GitFileStatus { Path = entry.FilePath, Status = MapStatus(entry.State, false), Staged = false });
            }
        }
        // Staged entries come first, because true sorts above false when descending; each group is
        // then sorted by path.
        return result.OrderByDescending(f => f.Staged).ThenBy(f => f.Path).ToList();
    }

    public List<DiffHunk> DiffCommit(string oid)
    {
        if (_repo == null) return new();
        try
        {
            if (!ObjectId.TryParse(oid, out var sha)) return new();
            if (_repo.Lookup<Commit>(sha) is not { } commit) return new();
            // A root commit has no parent, so parentTree is null and every file in the commit
            // shows as added.
            var parentTree = commit.Parents.FirstOrDefault()?.Tree;
            try
            {
                // The patch is disposed when this block exits, after ExtractHunks has copied out
                // everything it needs.
                using var patch = _repo.Diff.Compare<Patch>(parentTree, commit.Tree);
                return ExtractHunks(patch);
            }
            finally
            {
                (parentTree as IDisposable)?.Dispose();
            }
        }
        catch (LibGit2SharpException) { return new(); }
    }

    public List<DiffHunk> DiffFileWorking(string path)
    {
        if (_repo == null) return new();
        try
        {
            // Compares HEAD's tree directly with the working directory for this one path, so
            // staged and unstaged edits appear together; before the first commit the old side is
            // null.
            using var patch = _repo.Diff.Compare<Patch>(_repo.Head.Tip?.Tree, DiffTargets.WorkingDirectory, new[] { path });
            return ExtractHunks(patch);
        }
        catch (LibGit2SharpException) { return new(); }
    }

    public List<DiffHunk> DiffFileStaged(string path)
    {
        if (_repo == null) return new();
        try
        {
            // Compares HEAD's tree with the index, so only what is staged for the path is shown.
            using var patch = _repo.Diff.Compare<Patch>(_repo.Head.Tip?.Tree, DiffTargets.Index, new[] { path });
            return ExtractHunks(patch);
        }
        catch (LibGit2SharpException) { return new(); }
    }

    // ---- Staging ops ----

    public void StageFile(string path)
    {
        if (_repo == null) return;
        Commands.Stage(_repo, path);
    }

    public void UnstageFile(string path)
    {
        if (_repo == null) return;
        Commands.Unstage(_repo, path);
    }

    public void StageAll()
    {
        if (_repo == null) return;
        // The * pathspec stages every working-tree change, including untracked files.
        Commands.Stage(_repo, "*");
    }

    public void UnstageAll()
    {
        // Before the first commit there is nothing to reset to, so nothing happens. Otherwise a
        // mixed reset makes the index match HEAD and leaves working-tree files as they are.
        if (_repo == null || _repo.Head.Tip == null) return;
        // Reset mixed to HEAD
        _repo.Reset(ResetMode.Mixed, _repo.Head.Tip);
    }

    public void DiscardFile(string path)
    {
        if (_repo == null) return;
        // Force overwrites local modifications to the path, so its uncommitted changes are lost.
        var opts = new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force };
        // Uses the HEAD commit id when there is one, otherwise the head's name as the committish.
        var tip = _repo.Head.Tip?.Sha ?? _repo.Head.FriendlyName;
        _repo.CheckoutPaths(tip, new[] { path }, opts);
    }

    // ---- Commit ----

    public void CommitChanges(string message)
    {
        if (_repo == null) return;
        // Name and email come from the repository's git configuration, and the same signature is
        // used for author and committer.
        var sig = _repo.Config.BuildSignature(DateTimeOffset.Now);
        // Commits whatever is currently staged in the index. The message box separates lines with
        // \r, so every line break is stored as git's \n.
        _repo.Commit(message.ReplaceLineEndings("\n"), sig, sig);
    }

    // ---- Branches ----

    public void CheckoutBranch(string name)
    {
        if (_repo == null) return;
        // An unknown name does nothing, because the lookup returns null.
        var branch = _repo.Branches[name];
        if (branch != null) Commands.Checkout(_repo, branch);
    }

    public void CreateBranch(string name)
    {
        // The new branch points at the current HEAD and is not checked out.
        _repo?.CreateBranch(name);
    }

    public void DeleteBranch(string name)
    {
        if (_repo == null) return;
        _repo.Branches.Remove(name);
    }

    public void Dispose() => _repo?.Dispose();

    // -- helpers --

    private static FileStatusType MapStatus(FileStatus state, bool staged)
    {
        // Each side checks its own flags in a fixed order, so a state with several flags maps to
        // the first match: new, then deleted, then renamed, and anything else counts as Modified.
        if (staged)
        {
            if ((state & FileStatus.NewInIndex) != 0) return FileStatusType.Added;
            if ((state & FileStatus.DeletedFromIndex) != 0) return FileStatusType.Deleted;
            if ((state & FileStatus.RenamedInIndex) != 0) return FileStatusType.Renamed;
            return FileStatusType.Modified;
        }
        else
        {
            // A file that is new in the working tree is not yet tracked, so it shows as Untracked
            // rather than Added.
            if ((state & FileStatus.NewInWorkdir) != 0) return FileStatusType.Untracked;
            if ((state & FileStatus.DeletedFromWorkdir) != 0) return FileStatusType.Deleted;
            if ((state & FileStatus.RenamedInWorkdir) != 0) return FileStatusType.Renamed;
            return FileStatusType.Modified;
        }
    }

    /// <summary>
    /// Builds one DiffHunk per changed file, not one per @@ section, from that file's patch text.
    /// Header lines are dropped and every other line is classified by its first character.
    /// </summary>
    private static List<DiffHunk> ExtractHunks(Patch patch)
    {
        var hunks = new List<DiffHunk>();
        foreach (var fileChanges in patch)
        {
            var hunk = new DiffHunk
            {
                OldFile = fileChanges.OldPath,
                NewFile = fileChanges.Path
            };

            // Each @@ section header, "@@ -a,b +c,d @@", sets the counters to just before lines a
            // and c; after it removed lines advance the left side, added lines the right, and
            // context lines both. For example "@@ -1,2 +1,2 @@", "-a", "+b", " c" give Removed left 1,
            // then Added right 1, then Unchanged 2/2.
            int oldLine = 0, newLine = 0;
            bool inSection = false;
            string? patchText = fileChanges.Patch;
            // A file with empty patch text produces no hunk.
            if (string.IsNullOrEmpty(patchText)) continue;

            foreach (var line in patchText.Split('\n'))
            {
                if (line.StartsWith("@@", StringComparison.Ordinal))
                {
                    var ranges = line.Split(' ');
                    oldLine = int.Parse(ranges[1].Split(',')[0][1..], CultureInfo.InvariantCulture) - 1;
                    newLine = int.Parse(ranges[2].Split(',')[0][1..], CultureInfo.InvariantCulture) - 1;
                    inSection = true;
                    continue;
                }
                // Lines before the first section are the file's header (diff, index, mode, rename
                // and binary lines, ---, +++), and a "\" line only notes a missing final newline.
                if (!inSection || line.StartsWith('\\')) continue;

                if (line.StartsWith('+'))
                {
                    newLine++;
                    // The sign character is stripped, and 0 on the other side marks a line with no
                    // counterpart there.
                    hunk.Lines.Add(new DiffLine { Content = line.Length > 1 ? line[1..] : string.Empty, Type = DiffLineType.Added, LeftLine = 0, RightLine = newLine });
                }
                else if (line.StartsWith('-'))
                {
                    oldLine++;
                    hunk.Lines.Add(new DiffLine { Content = line.Length > 1 ? line[1..] : string.Empty, Type = DiffLineType.Removed, LeftLine = oldLine, RightLine = 0 });
                }
                else if (line.Length > 0)
                {
                    // Context lines lose their leading space and are counted on both sides. Empty
                    // strings, such as the one Split yields after a final newline, are skipped.
                    var content = line.StartsWith(' ') ? line[1..] : line;
                    oldLine++;
                    newLine++;
                    hunk.Lines.Add(new DiffLine { Content = content, Type = DiffLineType.Unchanged, LeftLine = oldLine, RightLine = newLine });
                }
            }

            // A file whose patch holds only header lines, such as a binary file, a rename or a
            // mode change, is still listed, with no lines.
            hunks.Add(hunk);
        }
        return hunks;
    }
}
