/*
 * Finds the Git repositories below a dropped folder and arranges them as a folder tree for the
 * discovery panel. A folder that holds .git is a repository; the walk goes no deeper into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TheGit.Models;

namespace TheGit.Services;

public static class GitRepoScanner
{
    /// <summary>
    /// Returns the repository folders under folderPath, folderPath itself included when it is one.
    /// Folders that cannot be read and linked folders are skipped.
    /// </summary>
    public static List<string> Scan(string folderPath)
    {
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var repos = new List<string>();
        void Walk(string dir)
        {
            var git = Path.Combine(dir, ".git");
            if (Directory.Exists(git) || File.Exists(git)) { repos.Add(dir); return; }
            foreach (var sub in Directory.EnumerateDirectories(dir, "*", options)) Walk(sub);
        }
        Walk(folderPath);
        return repos;
    }

    /// <summary>
    /// Returns the node of folderPath whose children lead down to each repository through the
    /// folders in between; folders that lead to no repository are left out.
    /// </summary>
    public static FolderNode BuildFolderTree(string folderPath, IEnumerable<string> repos)
    {
        var root = new FolderNode
        {
            Name = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar)),
            FullPath = folderPath,
            IsRepo = repos.Contains(folderPath)
        };
        foreach (var repo in repos.Order(StringComparer.OrdinalIgnoreCase))
        {
            var relative = Path.GetRelativePath(folderPath, repo);
            if (relative == ".") continue;
            var node = root;
            var path = folderPath;
            foreach (var part in relative.Split(Path.DirectorySeparatorChar))
            {
                path = Path.Combine(path, part);
                var child = node.Children.Find(c => c.Name == part);
                if (child == null)
                {
                    child = new FolderNode { Name = part, FullPath = path, IsRepo = path == repo };
                    node.Children.Add(child);
                }
                node = child;
            }
        }
        return root;
    }
}
