using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Shared.Backup;

public enum BackupRunStatus
{
    Running,
    Succeeded,
    Partial,
    Failed,
    Cancelled,
    Interrupted
}

public enum BackupRunPhase
{
    Preparing,
    Running,
    Uploading,
    Downloading
}

public enum BackupTargetStatus
{
    Pending,
    Succeeded,
    Failed,
    Skipped
}

public enum FileBackupArtifactKind
{
    Full,
    Incremental
}

public sealed record BackupTargetResult(
    string TargetId,
    string TargetName,
    StorageProviderKind Provider,
    BackupTargetStatus Status,
    string Message,
    string ObjectKey,
    long SizeBytes);

/// <summary>
/// Stored as .chrono-backup/chain-manifest.json inside each file-source artefact: which run the
/// artefact belongs to, the run it builds on, and the files removed since that run.
/// </summary>
public sealed class FileBackupChainManifest
{
    public const string RelativePath = ".chrono-backup/chain-manifest.json";

    public string RunId { get; set; } = string.Empty;

    public string? ParentRunId { get; set; }

    public FileBackupArtifactKind ArtifactKind { get; set; }

    public string SourceId { get; set; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; set; }

    /// <summary>Relative path (forward slashes) -> last write time ticks and length of every file in the source at this run.</summary>
    public Dictionary<string, FileBackupManifestEntry> Files { get; set; } = new();

    public List<string> DeletedRelativePaths { get; set; } = new();
}

public sealed record FileBackupManifestEntry(long LastWriteTimeUtcTicks, long Length);
