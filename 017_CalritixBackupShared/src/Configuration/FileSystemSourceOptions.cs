/*
 * Settings for one file-system source: the paths to back up, the patterns to skip, and switches
 * for links, empty folders, compression and encryption. The defaults class repeats those four
 * switches with the same starting values.
 */
namespace Calritix.Backup.Shared.Configuration;

public sealed class FileSystemSourceOptions
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public List<string> IncludePaths { get; set; } = new();

    public List<string> ExcludePatterns { get; set; } = new();

    public bool FollowSymlinks { get; set; }

    public bool PreserveEmptyDirectories { get; set; } = true;

    public bool Compress { get; set; } = true;

    public bool Encrypt { get; set; }
}

public sealed class FileSourceDefaultsOptions
{
    public bool FollowSymlinks { get; set; }

    public bool PreserveEmptyDirectories { get; set; } = true;

    public bool Compress { get; set; } = true;

    public bool Encrypt { get; set; }
}
