/*
 * Gives each test a repository of its own in a temporary folder, with a user name and email that
 * BuildSignature reads. Commit writes, stages and commits one file in a single step, and Dispose
 * disposes the Repository before deleting the folder.
 */
using LibGit2Sharp;

namespace TheGit.Tests;

/// <summary>A repository in a new temporary folder, with a user name and email in its config.</summary>
public sealed class TempRepo : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("thegit-").FullName;
    public Repository Repo { get; }

    public TempRepo()
    {
        Repository.Init(Path);
        Repo = new Repository(Path);
        Repo.Config.Set("user.name", "Tester");
        Repo.Config.Set("user.email", "tester@example.com");
    }

    /// <summary>
    /// System.IO.Path is spelled out because the Path property hides the class name here.
    /// </summary>
    public void Write(string file, string text) => File.WriteAllText(System.IO.Path.Combine(Path, file), text);

    public Commit Commit(string file, string text)
    {
        Write(file, text);
        Commands.Stage(Repo, file);
        var sig = Repo.Config.BuildSignature(DateTimeOffset.Now);
        return Repo.Commit($"change {file}", sig, sig);
    }

    public void Dispose()
    {
        Repo.Dispose();
        Directory.Delete(Path, true);
    }
}
