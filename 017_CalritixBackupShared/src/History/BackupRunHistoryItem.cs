using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Shared.History;

public sealed record BackupRunHistoryItem(
    string RunId,
    BackupRunStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Message,
    string? DatabaseName = null,
    long BackupSizeBytes = 0,
    IReadOnlyList<BackupTargetHistoryItem>? TargetResults = null,
    string? JobId = null,
    string? JobName = null,
    bool HasResumableCheckpoint = false,
    bool IsSuspicious = false,
    IReadOnlyList<string>? SuspiciousReasons = null)
{
    public IReadOnlyList<BackupTargetHistoryItem> TargetResults { get; init; } = TargetResults ?? [];
}

/// <summary>
/// One artefact of a run on one target. PurgeAfterUtc set = held ("Silinmiş Yedekler") until
/// that time; PurgedAtUtc set = deleted from the target; IsRetentionExempt = taken back from hold
/// by the user, so retention leaves it alone.
/// </summary>
public sealed record BackupTargetHistoryItem(
    string TargetId,
    string TargetName,
    StorageProviderKind TargetProvider,
    BackupTargetStatus Status,
    string SourceName,
    string SourceProvider,
    string? ObjectKey,
    long SizeBytes,
    string Message,
    string? Sha256Checksum = null,
    FileBackupArtifactKind ArtifactKind = FileBackupArtifactKind.Full,
    string? ParentRunId = null,
    DateTimeOffset? PurgeAfterUtc = null,
    DateTimeOffset? PurgedAtUtc = null,
    bool IsRetentionExempt = false);
