/*
 * Drives the main Git client window: it opens a repository from a folder picker, a drop, the
 * recent list, a discovery scan or the command line, then fills the branch, commit and file lists
 * and the diff pane from GitService calls. Control runs from OpenRepository to Refresh, which
 * rebuilds the branch list and loads the log from HEAD. Selecting a commit row shows that commit's
 * diff, while the first commit row shows working tree status with staging controls. The cached
 * lists _commits, _fileStatuses and _currentHunks must stay in step with the visible lists,
 * because the selection handlers map list positions and Tag values back to them. Mutating actions
 * call GitService and then rebuild the affected view, and the failures they catch are shown in a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using TheGit.Models;
using TheGit.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TheGit;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the currently open repository; every Git query and change in the window goes through
    /// this one instance.
    /// </summary>
    private readonly GitService _git = new();
    /// <summary>
    /// Persisted list of recently opened repositories, loaded once in the constructor and appended
    /// to on each successful open.
    /// </summary>
    private readonly RecentReposManager _recentRepos = new();

    /// <summary>
    /// Log shown in CommitList, offset by one: CommitList item 0 is the working tree row, so item n
    /// maps to _commits[n - 1].
    /// </summary>
    private List<GitCommitInfo> _commits = new();
    /// <summary>
    /// Working tree status rows, one per FileList row while the working tree view is shown.
    /// </summary>
    private List<GitFileStatus> _fileStatuses = new();
    /// <summary>
    /// Hunks of the commit last shown by ShowCommit; FileList_SelectionChanged filters them by file
    /// name instead of asking Git again.
    /// </summary>
    private List<DiffHunk> _currentHunks = new();
    private bool _isWorkingTree;

    /// <summary>
    /// Backgrounds use alpha 40 of 255, so added and removed rows get a faint tint that keeps text
    /// readable; foregrounds are fully opaque.
    /// </summary>
    private static readonly SolidColorBrush AddedBg = new(Windows.UI.Color.FromArgb(40, 50, 205, 50));
    private static readonly SolidColorBrush RemovedBg = new(Windows.UI.Color.FromArgb(40, 220, 50, 50));
    private static readonly SolidColorBrush AddedFg = new(Windows.UI.Color.FromArgb(255, 100, 220, 100));
    private static readonly SolidColorBrush RemovedFg = new(Windows.UI.Color.FromArgb(255, 255, 100, 100));
    private static readonly SolidColorBrush UnchangedFg = new(Windows.UI.Color.FromArgb(255, 210, 210, 210));
    /// <summary>
    /// A fixed-width font keeps short hashes, status letters, diff prefixes and line numbers
    /// aligned in their columns.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Consolas");

    public MainWindow()
    {
        InitializeComponent();

        Title = "TheGit";

        // With the content extended into the title bar, SetTitleBar makes AppTitleBar the area
        // that drags the window.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 800));
        AppWindow.SetIcon("Assets/TheGit.ico");

        // Shortcuts are registered before anything is opened; their handlers guard on an open
        // repository themselves.
        SetupKeyboardShortcuts();

        // Recent repositories are read and rendered into the welcome list before the window first
        // shows.
        _recentRepos.Load();
        PopulateRecentRepos();
    }

    # region Keyboard Shortcuts

    /// <summary>
    /// Registers Ctrl+O and F5 on RootGrid so they fire wherever focus is inside the window.
    /// </summary>
    private void SetupKeyboardShortcuts()
    {
        var open = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.O,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        };
        // The click handlers are called directly with null sender and arguments, which is why
        // their parameters are nullable; neither handler reads them.
        open.Invoked += (_, _) => OpenRepo_Click(null, null);
        RootGrid.KeyboardAccelerators.Add(open);

        var refresh = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.F5
        };
        refresh.Invoked += (_, _) => Refresh_Click(null, null);
        RootGrid.KeyboardAccelerators.Add(refresh);
    }

    /// <summary>
    /// Public entry point for a path given at launch; it goes through the same validation as any
    /// other open, so a bad path only changes the subtitle text.
    /// </summary>
    public void OpenFromCommandLine(string path)
    {
        OpenRepository(path);
    }

    # endregion

    # region Open & Populate

    /// <summary>
    /// Async void because it is an event handler; it awaits the folder picker and then opens the
    /// chosen folder.
    /// </summary>
    private async void OpenRepo_Click(object? sender, RoutedEventArgs? e)
    {
        var picker = new FolderPicker
        {
            FileTypeFilter = { "*" }
        };

        // In a desktop WinUI window the picker has no owner until it is initialized with the
        // window handle, and it fails to show without one.
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);

        StorageFolder? folder = await picker.PickSingleFolderAsync();
        // Cancelling the picker returns null, which leaves the current view unchanged.
        if (folder is null) return;

        OpenRepository(folder.Path);
    }

    /// <summary>
    /// Central open routine used by every entry point; on failure it only updates the subtitle and
    /// keeps whatever repository was open before.
    /// </summary>
    private void OpenRepository(string path)
    {
        if (!_git.Open(path))
        {
            SubtitleText.Text = "Not a Git repository";
            return;
        }

        // Records the repository using the working directory and branch that GitService resolved,
        // with the time stored as Unix seconds.
        _recentRepos.Add(new RecentRepo
        {
            Path = _git.WorkDir,
            Name = _git.Name,
            Branch = _git.HeadBranch,
            LastOpened = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });

        // Swaps the welcome area for the repository panel and shows the repository name and
        // current branch in the title bar.
        WelcomeArea.Visibility = Visibility.Collapsed;
        RepoPanel.Visibility = Visibility.Visible;
        TitleText.Text = $"TheGit — {_git.Name}";
        SubtitleText.Text = _git.HeadBranch;

        Refresh();
    }

    /// <summary>
    /// Rebuilds branches first and then loads the log from HEAD, replacing the commit list and its
    /// selection.
    /// </summary>
    private void Refresh()
    {
        PopulateBranches();
        LoadCommits(_git.HeadOid);
    }

    private void Refresh_Click(object? sender, RoutedEventArgs? e)
    {
        // F5 and the refresh button do nothing until a repository has been opened.
        if (_git.IsOpen) Refresh();
    }

    /// <summary>
    /// Rebuilds the recent repository rows from _recentRepos.Repos, each a grid with a stretching
    /// open button and a small remove button.
    /// </summary>
    private void PopulateRecentRepos()
    {
        // Detaches the click handlers from the buttons about to be discarded, so cleared rows hold
        // no references back to this window.
        foreach (var item in RecentReposList.Items.Cast<object>())
        {
            if (item is Grid grid)
            {
                foreach (var child in grid.Children)
                {
                    if (child is Button btn)
                    {
                        btn.Click -= RecentRepoOpen_Click;
                        btn.Click -= RemoveRecentRepo_Click;
                    }
                }
            }
        }
        RecentReposList.Items.Clear();
        foreach (var repo in _recentRepos.Repos)
        {
            var itemGrid = new Grid { Margin = new Thickness(4) };
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var openBtn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Padding = new Thickness(4),
                Tag = repo.Path
            };

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(new TextBlock { Text = repo.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

            var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            details.Children.Add(new TextBlock
            {
                Text = repo.Path,
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Entries saved without a branch name show only their path.
            if (!string.IsNullOrEmpty(repo.Branch))
            {
                details.Children.Add(new TextBlock
                {
                    Text = repo.Branch,
                    FontSize = 11,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    FontStyle = Windows.UI.Text.FontStyle.Italic
                });
            }
            stack.Children.Add(details);

            openBtn.Content = stack;
            openBtn.Click += RecentRepoOpen_Click;
            Grid.SetColumn(openBtn, 0);
            itemGrid.Children.Add(openBtn);

            var removeBtn = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)Application.Current.Resources["TitleBarButtonStyle"],
                Tag = repo.Path
            };
            ToolTipService.SetToolTip(removeBtn, "Remove from recent");
            AutomationProperties.SetName(removeBtn, "Remove from recent");
            // The icon is set by its glyph code; FontSize 10 keeps the button compact next to the
            // row.
            removeBtn.Content = new FontIcon { Glyph = "\uE711", FontSize = 10 };
            removeBtn.Click += RemoveRecentRepo_Click;
            Grid.SetColumn(removeBtn, 1);
            itemGrid.Children.Add(removeBtn);

            RecentReposList.Items.Add(itemGrid);
        }
    }

    /// <summary>
    /// Opens the repository whose path was stored in the clicked button's Tag.
    /// </summary>
    private void RecentRepoOpen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path)
            OpenRepository(path);
    }

    /// <summary>
    /// Removes the entry and rebuilds the whole list, which runs the handler-detaching loop again
    /// on the old rows.
    /// </summary>
    private void RemoveRecentRepo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path)
        {
            _recentRepos.Remove(path);
            PopulateRecentRepos();
        }
    }

    /// <summary>
    /// Fills BranchList with three sections: local branches, remote branches and tags, each row a
    /// StackPanel whose Tag holds its model.
    /// </summary>
    private void PopulateBranches()
    {
        BranchList.Items.Clear();

        var branches = _git.GetBranches();
        var tags = _git.GetTags();

        // The local heading is always added, even when there are no local branches; the remote and
        // tag headings appear only when their lists are non-empty.
        BranchList.Items.Add(new TextBlock { Text = "Local Branches", FontWeight = Microsoft.UI.Text.FontWeights.Bold, Margin = new Thickness(8, 8, 8, 4) });

        foreach (var b in branches.Where(b => !b.IsRemote))
        {
            // The current branch gets a check mark and other local branches a bullet, both in the
            // fixed-width font so names line up.
            var prefix = b.IsHead ? "✓" : "•";
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Tag = b };
            item.Children.Add(new TextBlock { Text = prefix, FontFamily = MonoFont });
            item.Children.Add(new TextBlock { Text = b.Name });
            BranchList.Items.Add(item);
        }

        var remote = branches.Where(b => b.IsRemote).ToList();
        if (remote.Count > 0)
        {
            BranchList.Items.Add(new TextBlock { Text = "Remote Branches", FontWeight = Microsoft.UI.Text.FontWeights.Bold, Margin = new Thickness(8, 12, 8, 4) });
            foreach (var b in remote)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Tag = b };
                item.Children.Add(new TextBlock { Text = "→", FontFamily = MonoFont });
                item.Children.Add(new TextBlock { Text = b.Name });
                BranchList.Items.Add(item);
            }
        }

        if (tags.Count > 0)
        {
            BranchList.Items.Add(new TextBlock { Text = "Tags", FontWeight = Microsoft.UI.Text.FontWeights.Bold, Margin = new Thickness(8, 12, 8, 4) });
            foreach (var t in tags)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Tag = t };
                item.Children.Add(new FontIcon { Glyph = "\uE8EC", FontSize = 12 });
                item.Children.Add(new TextBlock { Text = t.Name });
                BranchList.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Header TextBlocks are not StackPanels, so selecting a heading leaves the commit list
    /// untouched; branch and tag rows reload the log from their target object id.
    /// </summary>
    private void BranchList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BranchList.SelectedItem is StackPanel panel)
        {
            if (panel.Tag is GitBranchInfo branch)
                LoadCommits(branch.Oid);
            else if (panel.Tag is GitTagInfo tag)
                LoadCommits(tag.Oid);
        }
    }

    # endregion

    # region Commit Loading

    /// <summary>
    /// Replaces _commits with up to 500 entries reachable from fromOid and rebuilds CommitList with
    /// the working tree row first.
    /// </summary>
    private void LoadCommits(string? fromOid)
    {
        _commits = _git.GetLog(fromOid, maxCount: 500);
        // Clearing the list resets the selection; the selection handler ignores the resulting
        // index of -1.
        CommitList.Items.Clear();

        var wtLabel = new TextBlock
        {
            Text = "○ Working Tree Changes",
            FontFamily = MonoFont,
            FontSize = 12,
            Margin = new Thickness(4, 2, 4, 2)
        };
        CommitList.Items.Add(wtLabel);

        foreach (var c in _commits)
        {
            // Each commit row is a four-column grid: 70 for the short hash, the remaining width
            // for the message, 120 for the author and 140 for the date.
            var panel = new Grid { Tag = c };
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });

            var oidText = new TextBlock { Text = c.ShortOid, FontFamily = MonoFont, FontSize = 12, Margin = new Thickness(4, 2, 4, 2) };
            Grid.SetColumn(oidText, 0);
            panel.Children.Add(oidText);

            var msgText = new TextBlock { Text = c.Message, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 2, 4, 2) };
            Grid.SetColumn(msgText, 1);
            panel.Children.Add(msgText);

            var authorText = new TextBlock { Text = c.AuthorName, FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"], Margin = new Thickness(4, 2, 4, 2) };
            Grid.SetColumn(authorText, 2);
            panel.Children.Add(authorText);

            var dateText = new TextBlock { Text = c.DateString, FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"], Margin = new Thickness(4, 2, 4, 2) };
            Grid.SetColumn(dateText, 3);
            panel.Children.Add(dateText);

            CommitList.Items.Add(panel);
        }
    }

    /// <summary>
    /// Maps list position to model: index 0 shows the working tree, and index 3, for example, shows
    /// _commits[2]; the upper bound check skips indexes beyond the cached log.
    /// </summary>
    private void CommitList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        int index = CommitList.SelectedIndex;
        if (index == 0)
        {
            ShowWorkingTree();
        }
        else if (index > 0 && (index - 1) < _commits.Count)
        {
            ShowCommit(_commits[index - 1]);
        }
    }

    /// <summary>
    /// Reloads the status from Git on every call, so the stage and unstage handlers call it to
    /// redraw after each change.
    /// </summary>
    private void ShowWorkingTree()
    {
        _isWorkingTree = true;
        _fileStatuses = _git.GetWorkingTreeStatus();
        StagingBar.Visibility = Visibility.Visible;
        PopulateFileList();
        SetCommitDetailsText("Working tree changes");
    }

    /// <summary>
    /// Shows a commit: hides the staging bar, diffs the commit once, lists each distinct new-file
    /// name and displays all of its hunks together.
    /// </summary>
    private void ShowCommit(GitCommitInfo commit)
    {
        _isWorkingTree = false;
        StagingBar.Visibility = Visibility.Collapsed;

        _currentHunks = _git.DiffCommit(commit.Oid);

        FileList.Items.Clear();
        // Distinct collapses files that have several hunks into a single row; every row is
        // labelled M and tagged with the plain file name string.
        foreach (var f in _currentHunks.Select(h => h.NewFile).Distinct())
        {
            FileList.Items.Add(new TextBlock { Text = $"M {f}", FontFamily = MonoFont, FontSize = 12, Margin = new Thickness(4, 2, 4, 2), Tag = f });
        }

        DisplayDiffHunks(_currentHunks);

        string details = $"SHA: {commit.ShortOid}  Author: {commit.AuthorName}  Date: {commit.DateString}";
        // Parents are cut to their first 7 characters; an id shorter than 7 is shown whole, and a
        // root commit with no parents gets no Parents field.
        if (commit.ParentOids.Count > 0)
        {
            string parents = string.Join(", ", commit.ParentOids.Select(p => p.Length >= 7 ? p[..7] : p));
            details += $"  Parents: {parents}";
        }
        // The message goes on a second line so that any URLs in it become links through
        // SetCommitDetailsText.
        SetCommitDetailsText($"{details}\n{commit.Message}");
    }

    # endregion

    # region File List

    /// <summary>
    /// Rebuilds FileList from _fileStatuses; each row is a grid tagged with its GitFileStatus,
    /// holding the label and a stage or unstage button.
    /// </summary>
    private void PopulateFileList()
    {
        FileList.Items.Clear();
        foreach (var f in _fileStatuses)
        {
            // Added, Deleted, Renamed and Untracked get their own letters; every other status,
            // including plain modifications, shows as M.
            var prefix = f.Status switch
            {
                FileStatusType.Added => "A",
                FileStatusType.Deleted => "D",
                FileStatusType.Renamed => "R",
                FileStatusType.Untracked => "?",
                _ => "M",
            };
            var stagedMark = f.Staged ? "(staged)" : "";

            var row = new Grid { Tag = f };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // TrimEnd removes the trailing space left when stagedMark is empty, so "M a.cs "
            // becomes "M a.cs".
            var nameText = new TextBlock { Text = $"{prefix} {f.Path} {stagedMark}".TrimEnd(), FontFamily = MonoFont, FontSize = 12, Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(nameText, 0);
            row.Children.Add(nameText);

            var actionBtn = new Button
            {
                FontFamily = MonoFont,
                FontSize = 12,
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(2),
                MinWidth = 24,
                MinHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Tag = f
            };

            // The button's action follows the snapshot taken when the row was built: staged rows
            // get unstage, all others get stage.
            if (f.Staged)
            {
                actionBtn.Content = "−";
                ToolTipService.SetToolTip(actionBtn, "Unstage");
                actionBtn.Click += InlineUnstage_Click;
            }
            else
            {
                actionBtn.Content = "+";
                ToolTipService.SetToolTip(actionBtn, "Stage");
                actionBtn.Click += InlineStage_Click;
            }

            Grid.SetColumn(actionBtn, 1);
            row.Children.Add(actionBtn);

            FileList.Items.Add(row);
        }
    }

    /// <summary>
    /// The Staged check repeats the condition the button was built for; after staging,
    /// ShowWorkingTree rebuilds every row from fresh status.
    /// </summary>
    private void InlineStage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not GitFileStatus f) return;
        if (f.Staged) return;
        _git.StageFile(f.Path);
        ShowWorkingTree();
    }

    /// <summary>
    /// Mirror of InlineStage_Click for staged rows; the list is rebuilt afterwards so the row's
    /// button switches back to stage.
    /// </summary>
    private void InlineUnstage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not GitFileStatus f) return;
        if (!f.Staged) return;
        _git.UnstageFile(f.Path);
        ShowWorkingTree();
    }

    /// <summary>
    /// Grid rows come from the working tree view and are diffed live against either the index or
    /// the working copy, following the row's Staged flag; TextBlock rows come from a commit view
    /// and reuse the cached hunks.
    /// </summary>
    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FileList.SelectedItem is Grid row && row.Tag is GitFileStatus f)
        {
            var hunks = f.Staged
                ? _git.DiffFileStaged(f.Path)
                : _git.DiffFileWorking(f.Path);
            DisplayDiffHunks(hunks);
        }
        else if (FileList.SelectedItem is TextBlock textBlock && textBlock.Tag is string filename)
        {
            // Matching either name keeps hunks whose old and new file names differ when the new
            // name was the one listed.
            var hunks = _currentHunks.Where(h => h.NewFile == filename || h.OldFile == filename).ToList();
            DisplayDiffHunks(hunks);
        }
    }

    /// <summary>
    /// Returns a status only for working tree rows; commit view rows are TextBlocks and give null
    /// here.
    /// </summary>
    private GitFileStatus? GetSelectedFileStatus()
    {
        if (FileList.SelectedItem is Grid row && row.Tag is GitFileStatus f) return f;
        return null;
    }

    /// <summary>
    /// Works in both views, returning the working tree row's path or the commit view's file name.
    /// </summary>
    private string? GetSelectedFilePath()
    {
        if (FileList.SelectedItem is Grid row && row.Tag is GitFileStatus f) return f.Path;
        if (FileList.SelectedItem is TextBlock textBlock && textBlock.Tag is string path) return path;
        return null;
    }

    # endregion

    # region Diff Display

    /// <summary>
    /// Flattens every line of every hunk into one grid per line with four columns: old line number,
    /// new line number, a one-character prefix and the content.
    /// </summary>
    private void DisplayDiffHunks(List<DiffHunk> hunks)
    {
        var elements = new List<FrameworkElement>();
        foreach (var hunk in hunks)
        {
            foreach (var line in hunk.Lines)
            {
                var panel = new Grid();
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Only added and removed lines get a background; unchanged lines keep the list's
                // own background.
                if (line.Type != DiffLineType.Unchanged)
                    panel.Background = line.Type == DiffLineType.Added ? AddedBg : RemovedBg;

                var leftNumBlock = new TextBlock
                {
                    Text = line.LeftLine > 0 ? line.LeftLine.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    FontFamily = MonoFont,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 130)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Padding = new Thickness(0, 1, 4, 1),
                };
                Grid.SetColumn(leftNumBlock, 0);
                panel.Children.Add(leftNumBlock);

                var rightNumBlock = new TextBlock
                {
                    Text = line.RightLine > 0 ? line.RightLine.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    FontFamily = MonoFont,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 130)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Padding = new Thickness(0, 1, 4, 1),
                };
                Grid.SetColumn(rightNumBlock, 1);
                panel.Children.Add(rightNumBlock);

                var prefix = line.Type switch
                {
                    DiffLineType.Added => "+",
                    DiffLineType.Removed => "-",
                    _ => " ",
                };
                var prefixBlock = new TextBlock
                {
                    Text = prefix,
                    FontFamily = MonoFont,
                    FontSize = 11,
                    Foreground = line.Type == DiffLineType.Added ? AddedFg : line.Type == DiffLineType.Removed ? RemovedFg : UnchangedFg,
                };
                Grid.SetColumn(prefixBlock, 2);
                panel.Children.Add(prefixBlock);

                var contentBlock = new TextBlock
                {
                    Text = line.Content,
                    FontFamily = MonoFont,
                    FontSize = 11,
                    Foreground = line.Type == DiffLineType.Added ? AddedFg : line.Type == DiffLineType.Removed ? RemovedFg : UnchangedFg,
                    TextWrapping = TextWrapping.NoWrap,
                    Padding = new Thickness(4, 1, 4, 1),
                };
                Grid.SetColumn(contentBlock, 3);
                panel.Children.Add(contentBlock);

                elements.Add(panel);
            }
        }

        // The new list replaces the previous source in one assignment, so the pane always shows
        // exactly the hunks passed in.
        DiffRepeater.ItemsSource = elements;
    }

    /// <summary>
    /// Renders text into CommitDetails as one paragraph, turning each regex match into a hyperlink
    /// and keeping the text between matches as plain runs.
    /// </summary>
    private void SetCommitDetailsText(string text)
    {
        CommitDetails.Blocks.Clear();
        var paragraph = new Paragraph();
        var regex = UrlPattern();
        int lastIndex = 0;

        // Worked trace: for text of length 20 with one match at index 5 of length 10, the loop
        // adds a run for [0..5) and a link for [5..15), sets lastIndex to 15, and the tail check
        // adds a run for [15..20).
        foreach (Match match in regex.Matches(text))
        {
            if (match.Index > lastIndex)
            {
                paragraph.Inlines.Add(new Run { Text = text[lastIndex..match.Index] });
            }

            // A match that the regex accepts but Uri rejects is kept as plain text, so the text is
            // never dropped.
            try
            {
                var uri = new Uri(match.Value);
                var hyperlink = new Hyperlink { NavigateUri = uri };
                hyperlink.Inlines.Add(new Run { Text = match.Value });
                paragraph.Inlines.Add(hyperlink);
            }
            catch (UriFormatException)
            {
                paragraph.Inlines.Add(new Run { Text = match.Value });
            }

            lastIndex = match.Index + match.Length;
        }

        // Text after the last match, or the whole text when nothing matched, is added as a final
        // run.
        if (lastIndex < text.Length)
        {
            paragraph.Inlines.Add(new Run { Text = text[lastIndex..] });
        }

        CommitDetails.Blocks.Add(paragraph);
    }

    # endregion

    # region Stage / Unstage

    /// <summary>
    /// Stages everything and then reloads status so the rows and their buttons reflect the new
    /// index.
    /// </summary>
    private void StageAll_Click(object sender, RoutedEventArgs e)
    {
        _git.StageAll();
        ShowWorkingTree();
    }

    private void UnstageAll_Click(object sender, RoutedEventArgs e)
    {
        _git.UnstageAll();
        ShowWorkingTree();
    }

    /// <summary>
    /// Commits the staged changes using the trimmed message; an empty or all-whitespace message
    /// does nothing.
    /// </summary>
    private async void Commit_Click(object sender, RoutedEventArgs e)
    {
        string message = CommitMessageBox.Text.Trim();
        if (string.IsNullOrEmpty(message)) return;

        try
        {
            _git.CommitChanges(message);
            // The box is cleared only on success, so after a failure the message is still there to
            // retry.
            CommitMessageBox.Text = string.Empty;
            // Refresh reloads branches and the log from the new HEAD, so the new commit appears at
            // the top of the commit list.
            Refresh();
        }
        catch (Exception ex)
        {
            var dialog = new ContentDialog
            {
                Title = "Commit Failed",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = Content.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }

    # endregion

    # region Branch Context Menu

    /// <summary>
    /// Checkout and delete are enabled only for a selected local branch that is not HEAD; tags,
    /// remote branches and headings disable both.
    /// </summary>
    private void BranchContextMenu_Opening(object? sender, object e)
    {
        if (BranchList.SelectedItem is StackPanel panel && panel.Tag is GitBranchInfo branch)
        {
            CheckoutBranchMenuItem.IsEnabled = !branch.IsHead && !branch.IsRemote;
            DeleteBranchMenuItem.IsEnabled = !branch.IsHead && !branch.IsRemote;
        }
        else
        {
            CheckoutBranchMenuItem.IsEnabled = false;
            DeleteBranchMenuItem.IsEnabled = false;
        }
    }

    /// <summary>
    /// Repeats the context menu's conditions because the handler reads the selection again at the
    /// time of the click.
    /// </summary>
    private async void CheckoutBranch_Click(object sender, RoutedEventArgs e)
    {
        if (BranchList.SelectedItem is not StackPanel panel) return;
        if (panel.Tag is not GitBranchInfo branch) return;
        if (branch.IsRemote || branch.IsHead) return;

        try
        {
            _git.CheckoutBranch(branch.Name);
            Refresh();
            // Refresh does not touch the subtitle, so it is set separately to show the new current
            // branch.
            SubtitleText.Text = _git.HeadBranch;
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Checkout Failed", ex.Message);
        }
    }

    /// <summary>
    /// Asks for a name in a dialog; only the Create button with non-blank text goes ahead, and the
    /// name is trimmed before it is passed on.
    /// </summary>
    private async void CreateBranch_Click(object sender, RoutedEventArgs e)
    {
        var textBox = new TextBox
        {
            PlaceholderText = "Branch name",
            Header = "New branch from HEAD",
        };

        var dialog = new ContentDialog
        {
            Title = "Create Branch",
            Content = textBox,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        if (string.IsNullOrWhiteSpace(textBox.Text)) return;

        try
        {
            _git.CreateBranch(textBox.Text.Trim());
            Refresh();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Create Branch Failed", ex.Message);
        }
    }

    /// <summary>
    /// Deletes a local non-HEAD branch after confirmation; the default button is Cancel, so
    /// pressing Enter in the dialog keeps the branch.
    /// </summary>
    private async void DeleteBranch_Click(object sender, RoutedEventArgs e)
    {
        if (BranchList.SelectedItem is not StackPanel panel) return;
        if (panel.Tag is not GitBranchInfo branch) return;
        if (branch.IsRemote || branch.IsHead) return;

        var dialog = new ContentDialog
        {
            Title = "Delete Branch?",
            Content = $"Delete local branch \"{branch.Name}\"? This cannot be undone.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        try
        {
            _git.DeleteBranch(branch.Name);
            Refresh();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Delete Branch Failed", ex.Message);
        }
    }

    # endregion

    # region File Context Menu

    /// <summary>
    /// Enables whichever of stage or unstage applies to the selected working tree row; in the
    /// commit view, where no status is selected, both are disabled.
    /// </summary>
    private void FileContextMenu_Opening(object? sender, object e)
    {
        if (GetSelectedFileStatus() is GitFileStatus selected)
        {
            StageFileMenuItem.IsEnabled = !selected.Staged;
            UnstageFileMenuItem.IsEnabled = selected.Staged;
        }
        else
        {
            StageFileMenuItem.IsEnabled = false;
            UnstageFileMenuItem.IsEnabled = false;
        }
    }

    /// <summary>
    /// Same guard as the inline button, but acting on the selected row rather than the clicked one.
    /// </summary>
    private void StageFile_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedFileStatus() is GitFileStatus s && !s.Staged)
        {
            _git.StageFile(s.Path);
            ShowWorkingTree();
        }
    }

    private void UnstageFile_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedFileStatus() is GitFileStatus s && s.Staged)
        {
            _git.UnstageFile(s.Path);
            ShowWorkingTree();
        }
    }

    /// <summary>
    /// Discards changes to the selected working tree file after a confirmation whose default button
    /// is Cancel.
    /// </summary>
    private async void DiscardFile_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedFileStatus() is not GitFileStatus s) return;

        // The path is captured before the dialog is awaited, so a selection change while the
        // dialog is open cannot change which file is discarded.
        var filePath = s.Path;
        var dialog = new ContentDialog
        {
            Title = "Discard Changes?",
            Content = $"Discard all changes to \"{filePath}\"? This cannot be undone.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        try
        {
            _git.DiscardFile(filePath);
            ShowWorkingTree();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Discard Failed", ex.Message);
        }
    }

    /// <summary>
    /// Shared error dialog used by the handlers that catch exceptions from Git operations and from
    /// starting processes.
    /// </summary>
    private async Task ShowErrorAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Opens the selected file with its associated application through the shell; files that no
    /// longer exist on disk, such as deleted ones, are skipped without a message.
    /// </summary>
    private async void OpenInEditor_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedFilePath() is not string filePath || !_git.IsOpen) return;
        var fullPath = Path.Combine(_git.WorkDir, filePath);
        if (File.Exists(fullPath))
        {
            // Disposing right away releases only this window's handle on the started process; the
            // opened program keeps running.
            try { using var _ = Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true }); }
            catch (Exception ex) { await ShowErrorAsync("Open in Editor Failed", ex.Message); }
        }
    }

    /// <summary>
    /// Runs git difftool with meld for the selected path in the repository folder and reports a
    /// non-zero exit with the text git wrote to standard error.
    /// </summary>
    private async void CompareWithMeld_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedFilePath() is not string filePath || !_git.IsOpen) return;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "git",
                ArgumentList = { "difftool", "--no-prompt", "--tool=meld", "--", filePath },
                WorkingDirectory = _git.WorkDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(psi)!;
            // git fails at once when the diff tool is missing; its message tells why.
            var error = await process.StandardError.ReadToEndAsync();
            // Standard error is read to its end before waiting, which keeps a full pipe from
            // stalling the child process while this code waits for it to exit.
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) await ShowErrorAsync("Compare Failed", error);
        }
        catch (Exception ex) { await ShowErrorAsync("Compare Failed", ex.Message); }
    }

    #endregion

    # region Drag & Drop

    /// <summary>
    /// A drop is only allowed once DragOver sets an accepted operation, so files and folders
    /// offered by the drag are accepted as a copy.
    /// </summary>
    private void Content_DragOver(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    /// <summary>
    /// Only the first dropped item is used, and only when it is a folder; it is opened directly as
    /// a repository.
    /// </summary>
    private async void Content_Drop(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            var items = await e.DataView.GetStorageItemsAsync();
            if (items.Count > 0 && items[0] is StorageFolder folder)
            {
                OpenRepository(folder.Path);
            }
        }
    }

    private void Welcome_DragOver(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    /// <summary>
    /// Drops here are ignored while a repository is open and its panel is shown; otherwise the
    /// folder is scanned for repositories instead of being opened.
    /// </summary>
    private async void Welcome_Drop(object sender, DragEventArgs e)
    {
        if (_git.IsOpen && RepoPanel.Visibility == Visibility.Visible) return;
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            var items = await e.DataView.GetStorageItemsAsync();
            if (items.Count > 0 && items[0] is StorageFolder folder)
            {
                await ScanForRepositoriesAsync(folder.Path);
            }
        }
    }

    /// <summary>
    /// Shows the discovery panel right away with a scanning title, runs the scan and the tree build
    /// on the thread pool, then fills the TreeView back on the UI thread.
    /// </summary>
    private async Task ScanForRepositoriesAsync(string folderPath)
    {
        DiscoveryTitle.Text = $"Scanning {Path.GetFileName(folderPath)}…";
        DiscoverySubtitle.Text = folderPath;
        DiscoveryTree.RootNodes.Clear();
        DiscoveryPanel.Visibility = Visibility.Visible;
        // The discovery column starts at zero width in CloseDiscoveryPanel, so it is widened to
        // 350 here to make room for the panel.
        DiscoveryColumn.Width = new GridLength(350);

        var repos = await Task.Run(() => GitRepoScanner.Scan(folderPath));

        // With no results the tree gets one message node and the method stops before any folder
        // tree is built.
        if (repos.Count == 0)
        {
            DiscoveryTitle.Text = "No repositories found";
            var node = new TreeViewNode
            {
                Content = "No Git repositories were found in the selected folder.",
            };
            DiscoveryTree.RootNodes.Add(node);
            return;
        }

        DiscoveryTitle.Text = $"Discovered repositories in {Path.GetFileName(folderPath)}";

        var root = await Task.Run(() => GitRepoScanner.BuildFolderTree(folderPath, repos));

        // The scanned folder's children become top-level nodes; the folder itself is added last,
        // and only when it is itself a repository.
        foreach (var child in root.Children)
        {
            DiscoveryTree.RootNodes.Add(BuildTreeViewNode(child));
        }

        if (root.IsRepo)
        {
            DiscoveryTree.RootNodes.Add(BuildTreeViewNode(root));
        }

        ExpandAllNodes(DiscoveryTree.RootNodes);
    }

    /// <summary>
    /// Builds a TreeView node recursively for a folder and all of its children; repository folders
    /// get a different icon and the accent text color.
    /// </summary>
    private static TreeViewNode BuildTreeViewNode(FolderNode folderNode)
    {
        var icon = folderNode.IsRepo ? "\uE8B7" : "\uE8D5";

        var iconControl = new FontIcon
        {
            Glyph = icon,
            FontSize = 14,
        };

        var textBlock = new TextBlock
        {
            Text = folderNode.Name,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (folderNode.IsRepo)
        {
            textBlock.Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"];
        }

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Padding = new Thickness(2),
            Tag = folderNode,
        };
        content.Children.Add(iconControl);
        content.Children.Add(textBlock);

        var node = new TreeViewNode
        {
            Content = content,
            IsExpanded = true,
        };

        foreach (var child in folderNode.Children)
        {
            node.Children.Add(BuildTreeViewNode(child));
        }

        return node;
    }

    /// <summary>
    /// Recursively marks every node in the list and all of its descendants as expanded, so the
    /// whole discovered tree is visible.
    /// </summary>
    private static void ExpandAllNodes(IList<TreeViewNode> nodes)
    {
        foreach (var node in nodes)
        {
            node.IsExpanded = true;
            if (node.Children.Count > 0)
                ExpandAllNodes(node.Children);
        }
    }

    /// <summary>
    /// Only repository nodes react; invoking a plain folder node does nothing, and the panel is
    /// closed before the repository opens.
    /// </summary>
    private void DiscoveryTree_ItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        if (args.InvokedItem is TreeViewNode node && node.Content is StackPanel panel)
        {
            if (panel.Tag is FolderNode folderNode && folderNode.IsRepo)
            {
                CloseDiscoveryPanel();
                OpenRepository(folderNode.FullPath);
            }
        }
    }

    private void CloseDiscovery_Click(object sender, RoutedEventArgs e)
    {
        CloseDiscoveryPanel();
    }

    /// <summary>
    /// Collapses the panel, returns its column to zero width so the rest of the layout takes the
    /// space back, and drops the tree nodes.
    /// </summary>
    private void CloseDiscoveryPanel()
    {
        DiscoveryPanel.Visibility = Visibility.Collapsed;
        DiscoveryColumn.Width = new GridLength(0);
        DiscoveryTree.RootNodes.Clear();
    }

    #endregion

    #region About

    /// <summary>
    /// Builds and shows the About dialog; the runtime and platform block at the end has selectable
    /// text so it can be copied.
    /// </summary>
    private async void About_Click(object sender, RoutedEventArgs e)
    {
        string frameworkDesc = RuntimeInformation.FrameworkDescription;
        string build = "Release";
        const string version = "0.3.0";

        string buildTime = GetBuildTimestamp();

        var dialog = new ContentDialog
        {
            Title = "About TheGit",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "TheGit", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold },
                    new TextBlock { Text = $"Version {version}" },
                    new TextBlock { Text = "A graphical Git client for Windows." },
                    new TextBlock { Text = "Developer: Sample Developer <developer@sample-dev.example>" },
                    new TextBlock { Text = "© 2026 Sample Developer", Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] },
                    new TextBlock { Text = "License: MIT" },
                    CreateHyperlinkTextBlock("Website: ", "https://sample-dev.example", "https://sample-dev.example"),
                    CreateHyperlinkTextBlock("Issue tracker: ", "https://sample-dev.example", "https://sample-dev.example"),
                    new TextBlock
                    {
                        Text = $"Runtime: {frameworkDesc}\nBuild: {build}\nBuild time: {buildTime}\nPlatform: {RuntimeInformation.OSArchitecture}",
                        FontSize = 11,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        Margin = new Thickness(0, 8, 0, 0),
                        IsTextSelectionEnabled = true
                    }
                }
            },
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Adds the prefix as plain text followed by a link; if the URL cannot be parsed, the display
    /// text is added as plain text instead.
    /// </summary>
    private static RichTextBlock CreateHyperlinkTextBlock(string prefix, string url, string displayText)
    {
        var rtb = new RichTextBlock { IsTextSelectionEnabled = true };
        var paragraph = new Paragraph();
        paragraph.Inlines.Add(new Run { Text = prefix });
        try
        {
            var hyperlink = new Hyperlink { NavigateUri = new Uri(url) };
            hyperlink.Inlines.Add(new Run { Text = displayText });
            paragraph.Inlines.Add(hyperlink);
        }
        catch (UriFormatException)
        {
            paragraph.Inlines.Add(new Run { Text = displayText });
        }
        rtb.Blocks.Add(paragraph);
        return rtb;
    }

    /// <summary>
    /// Uses the last write time of the executing assembly, or failing that of the process
    /// executable, as the build time, formatted in UTC with the invariant culture.
    /// </summary>
    private static string GetBuildTimestamp()
    {
        try
        {
            // Assembly location can be empty when the app is published as a single file, which is
            // why the process path is tried next.
            var exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                var lastWrite = File.GetLastWriteTimeUtc(exePath);
                return lastWrite.ToString("yyyy-MM-dd HH:mm:ss UTC", System.Globalization.CultureInfo.InvariantCulture);
            }
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath) && File.Exists(processPath))
            {
                return File.GetLastWriteTimeUtc(processPath).ToString("yyyy-MM-dd HH:mm:ss UTC", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch (Exception)
        {
        }
        // Reached when neither path exists or reading either one throws, since every exception is
        // swallowed above.
        return "unknown";
    }

    #endregion

    /// <summary>
    /// Matches http, https and mailto links case-insensitively, ending each at whitespace, angle
    /// brackets, quotes, a closing parenthesis or a closing bracket so that surrounding punctuation
    /// stays out of the link; the method body is supplied by the GeneratedRegex attribute.
    /// </summary>
    [GeneratedRegex(@"(https?://[^\s<>""')\]]+|mailto:[^\s<>""')\]]+)", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();
}
