/*
 * Keeps the recent-repository list in memory, most recent first, and mirrors it to a plain-text
 * file in the user's application data folder. Load parses key=value records separated by blank or
 * # lines and drops entries whose folder no longer exists. Add and Remove change the list and
 * immediately call Save, which rewrites the whole file. Paths compare case-insensitively, so each
 * folder appears only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TheGit.Models;

namespace TheGit.Services;

/// <summary>
/// Manages the persisted list of recently-opened repositories.
/// </summary>
public sealed class RecentReposManager
{
    /// <summary>
    /// Add trims the list to this many entries, dropping those at the end, which were added least
    /// recently.
    /// </summary>
    private const int MaxEntries = 50;

    private List<RecentRepo> _repos = new();

    public IReadOnlyList<RecentRepo> Repos => _repos;

    public static string ConfigPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TheGit",
            "recent-repos.conf");

    public void Load()
    {
        var path = ConfigPath();
        // A missing file simply means an empty list.
        if (!File.Exists(path)) { _repos = new(); return; }

        _repos = new();
        var dict = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(path))
        {
            var trimmed = line.Trim();
            // A comment or blank line ends the current record, so each block of key=value lines
            // becomes one entry.
            if (trimmed.StartsWith('#') || string.IsNullOrEmpty(trimmed))
            {
                if (dict.Count > 0) { AddFromDict(dict); dict.Clear(); }
                continue;
            }
            var eq = trimmed.IndexOf('=');
            // Lines without = or starting with it are ignored. The split is at the first =, so
            // values may contain =, and a key repeated within one record keeps its last value.
            if (eq > 0)
            {
                var key = trimmed[..eq].Trim();
                var val = trimmed[(eq + 1)..].Trim();
                dict[key] = val;
            }
        }
        // Flushes the last record when the file does not end with a blank line.
        if (dict.Count > 0) AddFromDict(dict);

        // Filter out repos that no longer exist on disk
        _repos = _repos.Where(r => Directory.Exists(r.Path)).ToList();
    }

    public void Add(RecentRepo repo)
    {
        // Removing any entry with the same path first moves a reopened repository to the top
        // instead of adding it twice.
        _repos.RemoveAll(r => string.Equals(r.Path, repo.Path, StringComparison.OrdinalIgnoreCase));
        _repos.Insert(0, repo);
        if (_repos.Count > MaxEntries) _repos = _repos.Take(MaxEntries).ToList();
        Save();
    }

    public void Remove(string path)
    {
        _repos.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    public void Save()
    {
        var path = ConfigPath();
        var dir = Path.GetDirectoryName(path);
        if (dir != null) Directory.CreateDirectory(dir);
        // StreamWriter truncates the existing file, so the file holds exactly the current list, in
        // the block format Load reads back.
        using var sw = new StreamWriter(path);
        sw.WriteLine("# TheGit recent repositories");
        sw.WriteLine();
        foreach (var r in _repos)
        {
            sw.WriteLine($"path={r.Path}");
            sw.WriteLine($"name={r.Name}");
            sw.WriteLine($"branch={r.Branch}");
            sw.WriteLine($"last_opened={r.LastOpened.ToString(CultureInfo.InvariantCulture)}");
            sw.WriteLine();
        }
    }

    private void AddFromDict(Dictionary<string, string> dict)
    {
        // A record without a non-empty path is dropped. A missing name defaults to the folder
        // name, and a missing or unparsable last_opened becomes 0.
        if (!dict.TryGetValue("path", out var path) || string.IsNullOrEmpty(path)) return;
        dict.TryGetValue("name", out var name);
        dict.TryGetValue("branch", out var branch);
        dict.TryGetValue("last_opened", out var lastStr);
        long.TryParse(lastStr, CultureInfo.InvariantCulture, out var last);
        _repos.Add(new RecentRepo { Path = path, Name = name ?? Path.GetFileName(path), Branch = branch ?? string.Empty, LastOpened = last });
    }
}
