/*
 * Works out which files and empty folders a chain of backup zips yields after later deletions, and
 * turns those paths into a checkable tree for restore selection. ResolveFinalState replays the
 * zips in order, and its result feeds BuildTree. In the tree, nodes share check state: a change
 * flows down to descendants and up to ancestors, and parents show a mixed (null) state when their
 * children differ.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Text.Json;
using Calritix.Backup.Shared.Backup;

namespace Calritix.Backup.Ui.Explorer;

/// <summary>
/// Tree node for a file or folder, with a three-state check that stays in sync with its parent and
/// children.
/// </summary>
public sealed class RestoreItemNode : INotifyPropertyChanged
{
    private readonly RestoreItemNode? parent;
    /// <summary>
    /// Every node starts checked, so a freshly built tree selects everything.
    /// </summary>
    private bool? isChecked = true;

    public RestoreItemNode(string name, bool isFolder, RestoreItemNode? parent)
    {
        Name = name;
        IsFolder = isFolder;
        this.parent = parent;
    }

    public string Name { get; }
    public bool IsFolder { get; }
    public string RelativePath { get; set; } = string.Empty;
    public bool? IsChecked { get => isChecked; set => SetIsChecked(value, true, true); }
    public ObservableCollection<RestoreItemNode> Children { get; } = [];
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The early return on an unchanged value ends the recursion. Children are set with
    /// updateParent false so the parent is recalculated once, after the loop, not once per child. A
    /// null value is never pushed down, so children keep their own states.
    /// </summary>
    internal void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
    {
        if (isChecked == value) return;
        isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
        if (updateChildren && value.HasValue)
        {
            foreach (var child in Children) child.SetIsChecked(value, true, false);
        }

        if (updateParent) parent?.RecalculateFromChildren();
    }

    private void RecalculateFromChildren()
    {
        if (Children.Count == 0) return;
        int checkedCount = Children.Count(child => child.IsChecked == true);
        int uncheckedCount = Children.Count(child => child.IsChecked == false);
        // For example, 2 of 3 children checked gives null, 3 of 3 gives true, and 0 of 3 gives
        // false.
        bool? value = checkedCount == Children.Count ? true : uncheckedCount == Children.Count ? false : null;
        // The recalculated value continues up through each ancestor.
        SetIsChecked(value, updateChildren: false, updateParent: true);
    }

    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new(propertyName));
}

public static class RestoreItemTreeBuilder
{
    private const string ChainManifestEntryName = ".chrono-backup/chain-manifest.json";
    private const string ChainManifestDirectoryPrefix = ".chrono-backup/";
    private static readonly JsonSerializerOptions ChainManifestJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Zips must be ordered oldest first. Each zip's entries are added before its manifest
    /// deletions are applied, so a file deleted in one zip but present in a later zip ends up
    /// present.
    /// </summary>
    public static RestoreFinalState ResolveFinalState(IReadOnlyList<string> orderedZipFilePaths)
    {
        var presentFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var zipFilePath in orderedZipFilePaths)
        {
            using var zip = ZipFile.OpenRead(zipFilePath);
            foreach (var entry in zip.Entries)
            {
                // Backup metadata entries are kept out of the restorable items.
                if (entry.FullName.StartsWith(ChainManifestDirectoryPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                // Zip directory entries end with '/'.
                if (entry.FullName.EndsWith('/')) folders.Add(NormalizeEntryPath(entry.FullName));
                else presentFiles.Add(NormalizeEntryPath(entry.FullName));
            }

            var manifestEntry = zip.GetEntry(ChainManifestEntryName);
            if (manifestEntry is null) continue;
            using var stream = manifestEntry.Open();
            var manifest = JsonSerializer.Deserialize<FileBackupChainManifest>(stream, ChainManifestJsonOptions);
            if (manifest is null) continue;
            foreach (var deletedPath in manifest.DeletedRelativePaths) presentFiles.Remove(NormalizeEntryPath(deletedPath));
        }

        // A folder is empty when no present file lies beneath it. The character after the prefix
        // must be '/', so "a/b.txt" fills folder "a" but "ab.txt" does not. A folder that holds
        // only subfolders also counts as empty.
        var emptyFolders = folders.Where(folder => !presentFiles.Any(file => file.Length > folder.Length && file.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && file[folder.Length] == '/')).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        return new(presentFiles.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray(), emptyFolders);
    }

    /// <summary>
    /// Paths use '/' separators. Folder nodes are shared through a case-insensitive lookup keyed by
    /// folder path.
    /// </summary>
    public static ObservableCollection<RestoreItemNode> BuildTree(IReadOnlyList<string> relativeFilePaths, IReadOnlyList<string>? emptyFolderRelativePaths = null)
    {
        var roots = new ObservableCollection<RestoreItemNode>();
        var folderLookup = new Dictionary<string, RestoreItemNode>(StringComparer.OrdinalIgnoreCase);

        // Creates any missing folders along the path. For "x/y" it creates or reuses "x" at the
        // root, then "y" under it, and returns the deepest folder.
        RestoreItemNode GetOrCreateFolder(string folderRelativePath)
        {
            if (folderLookup.TryGetValue(folderRelativePath, out var existing)) return existing;
            var parts = folderRelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var siblings = roots;
            RestoreItemNode? parent = null;
            var accumulated = string.Empty;
            foreach (var part in parts)
            {
                accumulated = accumulated.Length == 0 ? part : $"{accumulated}/{part}";
                if (!folderLookup.TryGetValue(accumulated, out var folder))
                {
                    folder = new(part, isFolder: true, parent) { RelativePath = accumulated };
                    folderLookup[accumulated] = folder;
                    siblings.Add(folder);
                }

                siblings = folder.Children;
                parent = folder;
            }

            return parent!;
        }

        foreach (var relativePath in relativeFilePaths)
        {
            var lastSlash = relativePath.LastIndexOf('/');
            RestoreItemNode? parent = null;
            var siblings = roots;
            // For "x/y/z.txt", the file goes under folder "x/y" and is named "z.txt"; a path
            // without '/' becomes a root item.
            if (lastSlash >= 0) { parent = GetOrCreateFolder(relativePath[..lastSlash]); siblings = parent.Children; }
            var fileName = lastSlash >= 0 ? relativePath[(lastSlash + 1)..] : relativePath;
            siblings.Add(new(fileName, isFolder: false, parent) { RelativePath = relativePath });
        }

        // Empty folders are added after files, so folders that already exist are reused rather
        // than duplicated.
        foreach (var emptyFolder in emptyFolderRelativePaths ?? []) GetOrCreateFolder(emptyFolder);
        return roots;
    }

    /// <summary>
    /// Turns backslashes into '/' and trims slashes at both ends, so "dir\sub\" becomes "dir/sub".
    /// </summary>
    private static string NormalizeEntryPath(string path) => path.Replace('\\', '/').Trim('/');

    public sealed record RestoreFinalState(IReadOnlyList<string> FileRelativePaths, IReadOnlyList<string> EmptyFolderRelativePaths);
}
