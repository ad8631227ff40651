/*
 * Checks GitRepoScanner against folder layouts built in a temporary folder. Scan must stop at each
 * folder holding .git, whether that is a directory or a file. BuildFolderTree must keep only the
 * folders that lead down to a repository, and must mark the root as a repository when the scanned
 * folder is one.
 */
using TheGit.Services;

namespace TheGit.Tests;

public class GitRepoScannerTests
{
    [Fact]
    public void Scan_FindsRepositoriesAtEachDepth_AndTreeLeadsDownToThem()
    {
        var root = Directory.CreateTempSubdirectory("thegit-scan-").FullName;
        try
        {
            // top/sub/.git lies inside the repository top, so Scan never reaches it, while a/plain
            // and plain/sub hold no repository and must not appear.
            foreach (var dir in new[] { "top/.git", "top/sub/.git", "a/b/deep/.git", "a/plain", "plain/sub" })
                Directory.CreateDirectory(Path.Combine(root, dir));
            Directory.CreateDirectory(Path.Combine(root, "a", "linked"));
            // A .git that is a file rather than a folder still marks a repository.
            File.WriteAllText(Path.Combine(root, "a", "linked", ".git"), "gitdir: elsewhere");

            var repos = GitRepoScanner.Scan(root);
            var expected = new[] { "a/b/deep", "a/linked", "top" }.Select(p => Path.Combine(root, p));
            // Scan's order follows directory enumeration, so the result is sorted before
            // comparing.
            Assert.Equal(expected, repos.Order());

            var tree = GitRepoScanner.BuildFolderTree(root, repos);
            Assert.False(tree.IsRepo);
            // plain leads to no repository and so is no child, and children come in the order
            // BuildFolderTree adds them, sorted by repository path.
            Assert.Equal(new[] { "a", "top" }, tree.Children.Select(c => c.Name));
            var a = tree.Children[0];
            Assert.False(a.IsRepo);
            Assert.Equal(new[] { "b", "linked" }, a.Children.Select(c => c.Name));
            var deep = Assert.Single(a.Children[0].Children);
            Assert.True(deep.IsRepo);
            Assert.Equal(Path.Combine(root, "a", "b", "deep"), deep.FullPath);
            Assert.Empty(tree.Children[1].Children);
            Assert.True(tree.Children[1].IsRepo);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Scan_OfARepository_GivesItAsTheRoot_AndOfAPlainFolderNothing()
    {
        var root = Directory.CreateTempSubdirectory("thegit-scan-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "plain", "sub"));
            Assert.Empty(GitRepoScanner.Scan(root));

            Directory.CreateDirectory(Path.Combine(root, ".git"));
            var repos = GitRepoScanner.Scan(root);
            Assert.Equal(new[] { root }, repos);
            var tree = GitRepoScanner.BuildFolderTree(root, repos);
            Assert.True(tree.IsRepo);
            Assert.Equal(Path.GetFileName(root), tree.Name);
            Assert.Empty(tree.Children);
        }
        finally { Directory.Delete(root, true); }
    }
}
