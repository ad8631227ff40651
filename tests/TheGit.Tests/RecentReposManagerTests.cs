/*
 * Tests RecentReposManager with XDG_CONFIG_HOME pointed at a temporary folder, so its file lands
 * at config/TheGit/recent-repos.conf below that folder and each test starts with no saved list.
 * Entries point at real folders, since loading drops a record whose folder does not exist.
 */
using TheGit.Models;
using TheGit.Services;

namespace TheGit.Tests;

/// <summary>The recent list, kept in a temporary config folder.</summary>
public class RecentReposManagerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("thegit-recent-").FullName;

    public RecentReposManagerTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "config"));
        // The variable is process-wide, so every manager made in these tests reads and writes
        // under the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates the folder as well, because Load drops entries whose folder is missing.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    private static RecentRepo Repo(string path, long lastOpened = 1) =>
        new() { Path = path, Name = Path.GetFileName(path), Branch = "main", LastOpened = lastOpened };

    private static RecentReposManager Loaded()
    {
        var manager = new RecentReposManager();
        manager.Load();
        return manager;
    }

    [Fact]
    public void AddAndRemove_AreSaved_AndLoadedBack()
    {
        var one = Folder("one");
        var two = Folder("two");
        var manager = new RecentReposManager();
        manager.Add(Repo(one, 100));
        manager.Add(Repo(two, 200));

        Assert.Equal(Path.Combine(_root, "config", "TheGit", "recent-repos.conf"), RecentReposManager.ConfigPath());
        var loaded = Loaded().Repos;
        // two, added last and with the later LastOpened, comes first in the loaded list.
        Assert.Equal(new[] { (two, "two", "main", 200L), (one, "one", "main", 100L) },
            loaded.Select(r => (r.Path, r.Name, r.Branch, r.LastOpened)));

        manager.Remove(two);
        Assert.Equal(new[] { one }, Loaded().Repos.Select(r => r.Path));
    }

    [Fact]
    public void Load_SplitsRecordsAtBlankAndCommentLines_AndFillsOrDropsWhatIsMissing()
    {
        var one = Folder("one");
        var two = Folder("two");
        var three = Folder("three");
        Directory.CreateDirectory(Path.GetDirectoryName(RecentReposManager.ConfigPath())!);
        // Records are split at blank and comment lines; name keeps everything after its first =, a
        // last_opened that is no number gives 0, a missing name becomes the folder name and a
        // missing branch stays empty; the record without a path and the one whose folder is
        // missing are dropped.
        File.WriteAllLines(RecentReposManager.ConfigPath(), new[]
        {
            $"path={one}", "name=First=One", "last_opened=12",
            "# comment",
            $"path={two}", "last_opened=soon",
            "",
            "name=no path",
            "",
            $"path={Path.Combine(_root, "missing")}",
            "",
            $"path={three}", "branch=dev",
        });

        Assert.Equal(new[] { (one, "First=One", "", 12L), (two, "two", "", 0L), (three, "three", "dev", 0L) },
            Loaded().Repos.Select(r => (r.Path, r.Name, r.Branch, r.LastOpened)));
    }

    [Fact]
    public void Add_MovesAPathThatDiffersOnlyInCaseToTheTop_AndKeepsFifty()
    {
        var manager = new RecentReposManager();
        // 51 additions against a limit of 50: repo0, added first, falls off the end.
        for (var i = 0; i < 51; i++) manager.Add(Repo(Folder($"repo{i}")));
        Assert.Equal(50, manager.Repos.Count);
        Assert.DoesNotContain(manager.Repos, r => r.Path.EndsWith("repo0"));

        // REPO10 matches repo10 ignoring case, so it replaces that entry at the top, in its new
        // spelling, rather than making a 51st.
        manager.Add(Repo(Path.Combine(_root, "REPO10")));
        Assert.Equal(50, manager.Repos.Count);
        Assert.Equal(Path.Combine(_root, "REPO10"), manager.Repos[0].Path);
        Assert.Single(manager.Repos, r => r.Path.EndsWith("10", StringComparison.OrdinalIgnoreCase));
    }
}
