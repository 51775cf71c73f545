/*
 * Declares the contracts a backup run relies on: the status each run item can take, a store of
 * resumable checkpoints keyed by job id, a purger for held artefacts, and a scanner that checks a
 * downloaded file against ransomware options.
 */
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Application.Backup;

public enum BackupRunItemStatus
{
    Queued,
    Preparing,
    Running,
    Completed,
    Failed,
    Blocked,
    Skipped
}

/// <summary>Checkpoint of a run that can be resumed: the items already completed are not backed up again.</summary>
public sealed record ResumableRunState(
    string JobId,
    string RunId,
    DateTimeOffset StartedAt,
    IReadOnlyList<string> CompletedItemKeys,
    DateTimeOffset UpdatedAtUtc);

public interface IResumableRunStateStore
{
    /// <summary>
    /// The lookup takes only a job id, so each job has a single checkpoint slot; callers must
    /// handle null.
    /// </summary>
    Task<ResumableRunState?> FindAsync(string jobId, CancellationToken cancellationToken = default);

    Task SaveAsync(ResumableRunState state, CancellationToken cancellationToken = default);

    Task RemoveAsync(string jobId, CancellationToken cancellationToken = default);
}

public interface IBackupRetentionHoldPurger
{
    Task<bool> PurgeAsync(string runId, string targetId, string objectKey, CancellationToken cancellationToken = default);
}

public sealed record RansomwareScanResult(bool IsSuspicious, IReadOnlyList<string> Reasons);

public interface IDownloadedFileRansomwareScanner
{
    /// <summary>
    /// Reasons holds the text that explains a suspicious verdict, next to the IsSuspicious flag.
    /// </summary>
    Task<RansomwareScanResult> ScanAsync(string filePath, RansomwareProtectionOptions options, CancellationToken cancellationToken = default);
}
