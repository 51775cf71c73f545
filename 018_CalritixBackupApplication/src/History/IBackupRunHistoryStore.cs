using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.History;

namespace Calritix.Backup.Application.History;

public sealed record BackupRunHistoryQuery(
    string? JobId = null,
    BackupRunStatus? Status = null,
    DateTimeOffset? StartedAfter = null,
    DateTimeOffset? StartedBefore = null,
    string? Text = null,
    int Take = 200);

public interface IBackupRunHistoryStore
{
    Task AppendAsync(BackupRunHistoryItem item, CancellationToken cancellationToken = default);

    /// <summary>Newest first.</summary>
    Task<IReadOnlyList<BackupRunHistoryItem>> GetRecentAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>Newest first; every given filter must match.</summary>
    Task<IReadOnlyList<BackupRunHistoryItem>> SearchAsync(BackupRunHistoryQuery query, CancellationToken cancellationToken = default);

    /// <summary>Replaces the stored item with the same RunId; false when there is none.</summary>
    Task<bool> ReplaceAsync(BackupRunHistoryItem item, CancellationToken cancellationToken = default);
}
