/*
 * Folder tree node holding a name, full path, repository flag and the child nodes below it.
 */
using System.Collections.Generic;

namespace TheGit.Models;

/// <summary>Represents a node in the repo-folder tree used in the sidebar.</summary>
public sealed class FolderNode
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public bool IsRepo { get; init; }
    public List<FolderNode> Children { get; init; } = new();
}
