using System.Diagnostics;

namespace TheGit.Tests;

public class StartTests
{
    /// <summary>
    /// Runs the program as built in src/ (beside its Uno host) on the display in DISPLAY (the
    /// README runs the tests under xvfb-run) with a repository's path as argument: App opens it in
    /// MainWindow, which saves it as recent.
    /// </summary>
    [Fact]
    public void Start_OpensTheRepositoryNamedOnTheCommandLine()
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "hello\n");
        var home = Directory.CreateTempSubdirectory("thegit-home-").FullName;
        var recent = Path.Combine(home, ".config", "TheGit", "recent-repos.conf");
        Directory.CreateDirectory(Path.Combine(home, ".config"));

        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "TheGit.Tests"), "src"), "TheGit.dll"), repo.Path } };
        psi.Environment["HOME"] = home;
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using var app = Process.Start(psi)!;
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!(File.Exists(recent) && File.ReadAllText(recent).Contains($"path={repo.Path}\n")))
            {
                Assert.False(app.HasExited, $"the program exited with code {(app.HasExited ? app.ExitCode : 0)}");
                Assert.True(DateTime.UtcNow < deadline, "the repository was not saved as recent in time");
                Thread.Sleep(250);
            }
        }
        finally
        {
            app.Kill(entireProcessTree: true);
            app.WaitForExit();
            Directory.Delete(home, true);
        }
    }
}
