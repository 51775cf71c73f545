/*
 * Searches stored backup artefacts and manages their hold state. A query narrows the search by
 * run, source, target provider, run status and start window, and Take caps the count, 500 by
 * default. Each result row is one artefact on one target, with its object key, size and checksum,
 * plus the parent run for chained artefacts. Hold and unhold name an artefact by run id, target id
 * and object key, the same three values the retention purger takes.
 */
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Application.Explorer;

public sealed record BackupExplorerQuery(
    string? RunId,
    string? SourceName,
    StorageProviderKind? TargetProvider = null,
    BackupRunStatus? RunStatus = null,
    DateTimeOffset? StartedAfter = null,
    DateTimeOffset? StartedBefore = null,
    int Take = 500);

public sealed record BackupExplorerItem(
    string RunId,
    string? JobId,
    string? JobName,
    DateTimeOffset StartedAt,
    BackupRunStatus RunStatus,
    string SourceName,
    string? SourceProvider,
    string TargetId,
    string TargetName,
    StorageProviderKind TargetProvider,
    BackupTargetStatus TargetStatus,
    long SizeBytes,
    string? ObjectKey,
    string Message,
    FileBackupArtifactKind ArtifactKind,
    string? ParentRunId,
    DateTimeOffset? PurgeAfterUtc,
    string? Sha256Checksum);

/// <summary>
/// Names the artefact a restore starts from; ParentRunId and ArtifactKind let the service walk back
/// to its full artefact.
/// </summary>
public sealed record BackupRestoreChainQuery(
    string TargetId,
    string SourceName,
    DateTimeOffset StartedAt,
    FileBackupArtifactKind ArtifactKind,
    string ParentRunId);

public interface IBackupExplorerService
{
    Task<IReadOnlyCollection<BackupExplorerItem>> SearchAsync(BackupExplorerQuery query, CancellationToken cancellationToken = default);

    /// <summary>Artefacts moved to hold ("Silinmiş Yedekler"), waiting for their purge date.</summary>
    Task<IReadOnlyCollection<BackupExplorerItem>> ListHeldAsync(CancellationToken cancellationToken = default);

    /// <summary>The full artefact and the incrementals up to the given one, oldest first.</summary>
    Task<IReadOnlyCollection<BackupExplorerItem>> ResolveRestoreChainAsync(BackupRestoreChainQuery query, CancellationToken cancellationToken = default);

    Task<bool> HoldAsync(string runId, string targetId, string objectKey, CancellationToken cancellationToken = default);

    Task<bool> UnholdAsync(string runId, string targetId, string objectKey, CancellationToken cancellationToken = default);
}
