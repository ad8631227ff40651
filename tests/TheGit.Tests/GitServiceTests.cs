/*
 * Drives GitService against a fresh TempRepo in each test. The test builds history and
 * working-tree changes through LibGit2Sharp directly, opens the folder with GitService, then
 * checks what the service lists, diffs, stages, commits or changes. xUnit makes a new instance for
 * each test, so _temp and _git are never shared between tests.
 */
using LibGit2Sharp;
using TheGit.Models;
using TheGit.Services;

namespace TheGit.Tests;

/// <summary>The repository jobs, through GitService as MainWindow calls it.</summary>
public class GitServiceTests : IDisposable
{
    private readonly TempRepo _temp = new();
    private readonly GitService _git = new();

    public void Dispose()
    {
        // The service is disposed first, before TempRepo deletes the folder its repository lives
        // in.
        _git.Dispose();
        _temp.Dispose();
    }

    private GitService Open()
    {
        // Open returns false when it opens nothing, so a failed open stops the test here rather
        // than in a later call.
        Assert.True(_git.Open(_temp.Path));
        return _git;
    }

    /// <summary>
    /// Renders each status as, for example, "Modified a.txt (staged)" and joins them with ", ", so
    /// a whole list, order included, compares as one string.
    /// </summary>
    private static string Describe(IEnumerable<GitFileStatus> statuses) =>
        string.Join(", ", statuses.Select(s => $"{s.Status} {s.Path}{(s.Staged ? " (staged)" : "")}"));

    [Fact]
    public void Open_FindsTheRepositoryFromAFolderInside_AndKeepsItWhenGivenNoRepository()
    {
        _temp.Commit("a.txt", "a\n");
        // inner is two levels below the work tree and holds no .git, yet Open must find the
        // repository and report its root as WorkDir.
        var inner = Directory.CreateDirectory(Path.Combine(_temp.Path, "src", "inner")).FullName;
        var plain = Directory.CreateTempSubdirectory("thegit-plain-").FullName;
        try
        {
            Assert.True(_git.Open(inner));
            Assert.Equal(_temp.Path, _git.WorkDir);
            Assert.Equal(Path.GetFileName(_temp.Path), _git.Name);

            // A folder with no repository makes Open return false and keeps the repository opened
            // before.
            Assert.False(_git.Open(plain));
            Assert.True(_git.IsOpen);
            Assert.Equal(_temp.Path, _git.WorkDir);

            // A repository that is found but fails to open leaves the current one working too.
            Repository.Init(plain);
            // A repository format version of 99 is one git does not know, so opening this
            // repository fails.
            using (var broken = new Repository(plain)) broken.Config.Set("core.repositoryformatversion", 99);
            Assert.False(_git.Open(plain));
            Assert.Equal(_temp.Path, _git.WorkDir);
            // GetBranches still answering shows the earlier repository remains usable, not only
            // remembered.
            Assert.NotEmpty(_git.GetBranches());
        }
        finally { Directory.Delete(plain, true); }
    }

    [Fact]
    public void Branches_ListLocalAndRemoteWithTheHead_AndTagsTheirTarget()
    {
        var tip = _temp.Commit("a.txt", "a\n");
        _temp.Repo.CreateBranch("feature");
        // A remote-tracking ref is written straight under refs/remotes, with no remote configured,
        // and points at the same tip.
        _temp.Repo.Refs.Add("refs/remotes/origin/main", tip.Id);
        _temp.Repo.ApplyTag("v1");
        var git = Open();

        var branches = git.GetBranches().OrderBy(b => b.Name).ToList();
        // By name: feature, the default branch, then origin/main, listed by its short name; this
        // order holds whether the default branch is main or master.
        Assert.Equal(new[] { "feature", git.HeadBranch, "origin/main" }, branches.Select(b => b.Name));
        Assert.Equal(new[] { false, true, false }, branches.Select(b => b.IsHead));
        Assert.Equal(new[] { false, false, true }, branches.Select(b => b.IsRemote));
        // All three branches point at tip, and the tag's Oid is the commit the tag was applied to.
        Assert.All(branches, b => Assert.Equal(tip.Sha, b.Oid));
        var tag = Assert.Single(git.GetTags());
        Assert.Equal(("v1", tip.Sha), (tag.Name, tag.Oid));
    }

    [Fact]
    public void Log_RunsFromHead_OrFromTheTipOfAnotherBranch()
    {
        var first = _temp.Commit("a.txt", "a\n");
        var second = _temp.Commit("a.txt", "b\n");
        var main = _temp.Repo.Head.FriendlyName;
        // History forks at first: the default branch holds second, feature holds side, and HEAD is
        // back on the default branch before Open.
        Commands.Checkout(_temp.Repo, _temp.Repo.CreateBranch("feature", first));
        var side = _temp.Commit("c.txt", "c\n");
        Commands.Checkout(_temp.Repo, main);
        var git = Open();

        var log = git.GetLog(git.HeadOid);
        // The log is newest first and follows parents, so side, which is only on feature, does not
        // appear.
        Assert.Equal(new[] { second.Sha, first.Sha }, log.Select(c => c.Oid));
        Assert.Equal(new[] { first.Sha }, log[0].ParentOids);
        // TempRepo writes the message "change a.txt" and signs with the name and email from its
        // config.
        Assert.Equal(("change a.txt", "Tester", "tester@example.com"), (log[0].Message, log[0].AuthorName, log[0].AuthorEmail));
        Assert.Equal(new[] { side.Sha, first.Sha }, git.GetLog(side.Sha).Select(c => c.Oid));
        // maxCount limits how many commits come back.
        Assert.Single(git.GetLog(git.HeadOid, maxCount: 1));
    }

    [Fact]
    public void DiffCommit_ShowsARootCommitAsAdded_AndNumbersTheLinesOfAChange()
    {
        // bin.dat holds a NUL byte, so git treats it as binary; it is staged here and goes into
        // the root commit together with a.txt.
        _temp.Write("bin.dat", "\0\u0001");
        Commands.Stage(_temp.Repo, "bin.dat");
        var root = _temp.Commit("a.txt", "a\nc\n");
        var change = _temp.Commit("a.txt", "b\nc\n");
        var tenLines = string.Concat(Enumerable.Range(1, 10).Select(i => $"{i}\n"));
        _temp.Commit("n.txt", tenLines + "-- rule\n");
        var rule = _temp.Commit("n.txt", tenLines + "++ rule\n");
        var git = Open();

        // The binary file is listed with no lines: its header lines are not content.
        var rootHunks = git.DiffCommit(root.Sha);
        // A root commit has no parent, so both files are compared with nothing and come out as
        // added, in path order.
        Assert.Equal(new[] { "a.txt", "bin.dat" }, rootHunks.Select(h => h.NewFile));
        Assert.Empty(rootHunks[1].Lines);
        var added = rootHunks[0];
        // Added lines carry 0 as their left number, since they have no line on the old side.
        Assert.Equal(new[] { ("a", DiffLineType.Added, 0, 1), ("c", DiffLineType.Added, 0, 2) },
            added.Lines.Select(l => (l.Content, l.Type, l.LeftLine, l.RightLine)));

        // "-a", "+b", " c": Removed left 1, then Added right 1, then Unchanged 2/2.
        var changed = Assert.Single(git.DiffCommit(change.Sha));
        Assert.Equal(new[] { ("a", DiffLineType.Removed, 1, 0), ("b", DiffLineType.Added, 0, 1), ("c", DiffLineType.Unchanged, 2, 2) },
            changed.Lines.Select(l => (l.Content, l.Type, l.LeftLine, l.RightLine)));

        // A section further down is numbered from its @@ header, and changed lines that begin
        // like the ---/+++ file headers are kept.
        var ruled = Assert.Single(git.DiffCommit(rule.Sha));
        // With git's default three lines of context the hunk header is @@ -8,4 +8,4 @@, so
        // numbering starts at 8 on both sides, and the changed line is 11 on each side.
        Assert.Equal(new[] { ("8", DiffLineType.Unchanged, 8, 8), ("9", DiffLineType.Unchanged, 9, 9), ("10", DiffLineType.Unchanged, 10, 10),
                ("-- rule", DiffLineType.Removed, 11, 0), ("++ rule", DiffLineType.Added, 0, 11) },
            ruled.Lines.Select(l => (l.Content, l.Type, l.LeftLine, l.RightLine)));
    }

    [Fact]
    public void Status_ListsStagedFirst_NewFilesAsUntracked_AndAFileStagedAndChangedAgainTwice()
    {
        _temp.Commit("a.txt", "a\n");
        _temp.Commit("gone.txt", "g\n");
        _temp.Write("a.txt", "staged\n");
        Commands.Stage(_temp.Repo, "a.txt");
        _temp.Write("a.txt", "changed again\n");
        _temp.Write("new.txt", "n\n");
        _temp.Write("added.txt", "n\n");
        Commands.Stage(_temp.Repo, "added.txt");
        // Now a.txt differs both in the index and on disk, added.txt only in the index, gone.txt
        // only on disk, and new.txt is untracked.
        File.Delete(Path.Combine(_temp.Path, "gone.txt"));

        // Staged entries come first, then working-tree ones, so a.txt appears once in each group.
        Assert.Equal("Modified a.txt (staged), Added added.txt (staged), Modified a.txt, Deleted gone.txt, Untracked new.txt",
            Describe(Open().GetWorkingTreeStatus()));
    }

    [Fact]
    public void FileDiffs_ShowWhatIsStaged_OrWhatTheWorkingTreeHolds()
    {
        _temp.Commit("a.txt", "a\n");
        _temp.Write("a.txt", "staged\n");
        Commands.Stage(_temp.Repo, "a.txt");
        _temp.Write("a.txt", "working\n");
        var git = Open();

        // Both diffs have "a" as their old line, so DiffFileStaged compares HEAD with the index
        // and DiffFileWorking compares HEAD with the working tree, not with the index.
        Assert.Equal(new[] { "a", "staged" }, Assert.Single(git.DiffFileStaged("a.txt")).Lines.Select(l => l.Content));
        Assert.Equal(new[] { "a", "working" }, Assert.Single(git.DiffFileWorking("a.txt")).Lines.Select(l => l.Content));
    }

    [Fact]
    public void Staging_OneFileOrAll_AndBack()
    {
        _temp.Commit("a.txt", "a\n");
        _temp.Write("a.txt", "b\n");
        _temp.Write("new.txt", "n\n");
        var git = Open();

        git.StageFile("new.txt");
        // A staged new file is reported as Added, and after unstaging it is Untracked again; a.txt
        // stays unstaged throughout.
        Assert.Equal("Added new.txt (staged), Modified a.txt", Describe(git.GetWorkingTreeStatus()));
        git.UnstageFile("new.txt");
        Assert.Equal("Modified a.txt, Untracked new.txt", Describe(git.GetWorkingTreeStatus()));
        git.StageAll();
        // StageAll takes both the modification and the untracked file, and UnstageAll returns
        // both.
        Assert.Equal("Modified a.txt (staged), Added new.txt (staged)", Describe(git.GetWorkingTreeStatus()));
        git.UnstageAll();
        Assert.Equal("Modified a.txt, Untracked new.txt", Describe(git.GetWorkingTreeStatus()));
    }

    [Fact]
    public void UnstageAll_BeforeTheFirstCommit_LeavesTheIndexAlone()
    {
        _temp.Write("a.txt", "a\n");
        var git = Open();
        git.StageFile("a.txt");
        git.UnstageAll();
        // With no commit there is no HEAD to restore the index from, and UnstageAll leaves the
        // staged file in place without throwing.
        Assert.Equal("Added a.txt (staged)", Describe(git.GetWorkingTreeStatus()));
    }

    [Fact]
    public void Commit_StoresTheStagedChangesWithTheMessage()
    {
        _temp.Commit("a.txt", "a\n");
        _temp.Write("a.txt", "b\n");
        _temp.Write("other.txt", "o\n");
        var git = Open();
        // Only a.txt is staged, so other.txt must stay out of the commit and remain untracked
        // afterwards.
        git.StageFile("a.txt");

        git.CommitChanges("Change a");

        Assert.Equal("Change a", git.GetLog(git.HeadOid)[0].Message);
        // Reads the committed blob straight through LibGit2Sharp to check the stored content, not
        // only the message.
        Assert.Equal("b\n", ((Blob)_temp.Repo.Head.Tip["a.txt"].Target).GetContentText());
        Assert.Equal("Untracked other.txt", Describe(git.GetWorkingTreeStatus()));
    }

    [Fact]
    public void Commit_StoresLineBreaksAsNewlines_WhateverTheMessageBoxGives()
    {
        _temp.Commit("a.txt", "a\n");
        var git = Open();
        _temp.Write("a.txt", "b\n");
        git.StageFile("a.txt");

        // A lone \r, another lone \r and a \r\n each become one \n, and the stored message gains a
        // final newline.
        git.CommitChanges("Subject\r\rBody line\r\nmore");

        Assert.Equal("Subject\n\nBody line\nmore\n", _temp.Repo.Head.Tip.Message);
        // The log gives only the subject line of a message.
        Assert.Equal("Subject", git.GetLog(git.HeadOid)[0].Message);
    }

    [Fact]
    public void Discard_RestoresTheCommittedFile()
    {
        _temp.Commit("a.txt", "a\n");
        _temp.Write("a.txt", "b\n");
        var git = Open();

        // The working copy is overwritten with the committed content, leaving no status entries at
        // all.
        git.DiscardFile("a.txt");

        Assert.Equal("a\n", File.ReadAllText(Path.Combine(_temp.Path, "a.txt")));
        Assert.Empty(git.GetWorkingTreeStatus());
    }

    [Fact]
    public void Branch_CreateCheckOutAndDelete()
    {
        _temp.Commit("a.txt", "a\n");
        var git = Open();
        var main = git.HeadBranch;

        // CreateBranch does not switch: HEAD moves only with CheckoutBranch.
        git.CreateBranch("feature");
        Assert.Equal(main, git.HeadBranch);
        git.CheckoutBranch("feature");
        Assert.Equal("feature", git.HeadBranch);
        git.CheckoutBranch(main);
        // The branch is deleted only after HEAD has left it.
        git.DeleteBranch("feature");
        Assert.Equal(new[] { main }, git.GetBranches().Select(b => b.Name));
    }

    [Fact]
    public void Failures_UnknownBranchIsIgnored_InvalidBranchNameAndEmptyCommitThrow()
    {
        _temp.Commit("a.txt", "a\n");
        var git = Open();
        var head = git.HeadBranch;

        // An unknown branch raises nothing and leaves HEAD where it was.
        git.CheckoutBranch("no-such-branch");
        Assert.Equal(head, git.HeadBranch);
        // git forbids two dots in a row in a ref name; a commit with nothing staged also throws
        // rather than recording an empty commit.
        Assert.ThrowsAny<LibGit2SharpException>(() => git.CreateBranch("bad..name"));
        Assert.ThrowsAny<LibGit2SharpException>(() => git.CommitChanges("nothing staged"));
    }
}
