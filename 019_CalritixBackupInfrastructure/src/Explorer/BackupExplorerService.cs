/*
 * Presents the stored backup artefacts recorded in the run history and lets a user place or lift a
 * hold on one. ListAsync reads every run and flattens it into one item per target result.
 * SearchAsync, ListHeldAsync and ResolveRestoreChainAsync all filter that list. Held items, those
 * with a PurgeAfterUtc, are kept out of search and shown only by ListHeldAsync. HoldAsync and
 * UnholdAsync share UpdateAsync, which rewrites one target result inside its run and saves the
 * whole run back through ReplaceAsync.
 */
using Calritix.Backup.Application.Explorer;
using Calritix.Backup.Application.History;
using Calritix.Backup.Infrastructure.Backup;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.History;

namespace Calritix.Backup.Infrastructure.Explorer;

/// <summary>The stored artefacts as the run history records them, one item per artefact and target.</summary>
public sealed class BackupExplorerService : IBackupExplorerService
{
    private readonly IBackupRunHistoryStore historyStore;
    private readonly TimeProvider timeProvider;

    public BackupExplorerService(IBackupRunHistoryStore historyStore, TimeProvider? timeProvider = null)
    {
        this.historyStore = historyStore;
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Filters combine with AND and an empty filter is skipped; RunId must match exactly ignoring
    /// case, SourceName matches as a substring, and both date bounds are inclusive. A negative Take
    /// yields an empty list, and results keep the order the history store returns.
    /// </summary>
    public async Task<IReadOnlyCollection<BackupExplorerItem>> SearchAsync(BackupExplorerQuery query, CancellationToken cancellationToken = default)
        => (await ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => item.PurgeAfterUtc is null)
            .Where(item => string.IsNullOrWhiteSpace(query.RunId) || string.Equals(item.RunId, query.RunId.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(item => string.IsNullOrWhiteSpace(query.SourceName) || item.SourceName.Contains(query.SourceName.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(item => query.TargetProvider is null || item.TargetProvider == query.TargetProvider)
            .Where(item => query.RunStatus is null || item.RunStatus == query.RunStatus)
            .Where(item => query.StartedAfter is null || item.StartedAt >= query.StartedAfter)
            .Where(item => query.StartedBefore is null || item.StartedAt <= query.StartedBefore)
            .Take(Math.Max(0, query.Take))
            .ToList();

    public async Task<IReadOnlyCollection<BackupExplorerItem>> ListHeldAsync(CancellationToken cancellationToken = default)
        => (await ListAsync(cancellationToken).ConfigureAwait(false)).Where(item => item.PurgeAfterUtc is not null).ToList();

    /// <summary>
    /// Walks from the given incremental back through ParentRunId to its full artefact on the same
    /// target; returns the links oldest first, or nothing when a link is missing.
    /// </summary>
    public async Task<IReadOnlyCollection<BackupExplorerItem>> ResolveRestoreChainAsync(BackupRestoreChainQuery query, CancellationToken cancellationToken = default)
    {
        // Only succeeded results for the same target and source can be links, so a chain never
        // crosses targets or passes through a failed upload.
        var candidates = (await ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => string.Equals(item.TargetId, query.TargetId, StringComparison.OrdinalIgnoreCase)
                           && string.Equals(item.SourceName, query.SourceName, StringComparison.OrdinalIgnoreCase)
                           && item.TargetStatus == BackupTargetStatus.Succeeded)
            .ToList();
        // When the queried item itself is not found, the walk still starts from query.ParentRunId,
        // and the result then holds only its ancestors.
        var current = candidates.FirstOrDefault(item => item.StartedAt == query.StartedAt && item.ArtifactKind == query.ArtifactKind);
        var chain = new List<BackupExplorerItem>();
        var parentRunId = query.ParentRunId;
        if (current is not null)
        {
            chain.Add(current);
            parentRunId = current.ParentRunId;
        }

        // Example: incremental I2 with parent I1, itself incremental with full parent F, collects
        // I2, I1, F and reverses to F, I1, I2; a full start item skips the loop and comes back
        // alone.
        while (current is null || current.ArtifactKind == FileBackupArtifactKind.Incremental)
        {
            current = candidates.FirstOrDefault(item => string.Equals(item.RunId, parentRunId, StringComparison.OrdinalIgnoreCase));
            // A missing parent, or a run already in the chain, which would otherwise loop forever,
            // makes the whole chain unusable.
            if (current is null || chain.Contains(current))
            {
                return [];
            }

            chain.Add(current);
            parentRunId = current.ParentRunId;
        }

        chain.Reverse();
        return chain;
    }

    /// <summary>
    /// Sets PurgeAfterUtc to now plus the retention hold period; an item already held is left
    /// unchanged and the call returns false.
    /// </summary>
    public Task<bool> HoldAsync(string runId, string targetId, string objectKey, CancellationToken cancellationToken = default)
        => UpdateAsync(runId, targetId, objectKey, item => item.PurgeAfterUtc is null ? item with { PurgeAfterUtc = timeProvider.GetUtcNow() + BackupRetentionService.HoldPeriod } : null, cancellationToken);

    /// <summary>
    /// Clears PurgeAfterUtc and marks the artefact exempt from retention; an item that is not held
    /// returns false.
    /// </summary>
    public Task<bool> UnholdAsync(string runId, string targetId, string objectKey, CancellationToken cancellationToken = default)
        => UpdateAsync(runId, targetId, objectKey, item => item.PurgeAfterUtc is not null ? item with { PurgeAfterUtc = null, IsRetentionExempt = true } : null, cancellationToken);

    private async Task<bool> UpdateAsync(string runId, string targetId, string objectKey, Func<BackupTargetHistoryItem, BackupTargetHistoryItem?> change, CancellationToken cancellationToken)
    {
        // Searches with no filters and an effectively unlimited Take, then takes the first run
        // whose RunId matches ignoring case.
        var run = (await historyStore.SearchAsync(new BackupRunHistoryQuery(Take: int.MaxValue), cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(item => string.Equals(item.RunId, runId, StringComparison.OrdinalIgnoreCase));
        var target = run?.TargetResults.FirstOrDefault(item => BackupRetentionService.IsArtefact(item, targetId, objectKey) && item.PurgedAtUtc is null);
        // Nothing is written when the run is missing, no unpurged target matches, or the change
        // returns null.
        if (run is null || target is null || change(target) is not { } updated)
        {
            return false;
        }

        // ReferenceEquals swaps only the matched instance, even if another result holds equal
        // values; the return value is whatever ReplaceAsync reports.
        return await historyStore.ReplaceAsync(run with { TargetResults = run.TargetResults.Select(item => ReferenceEquals(item, target) ? updated : item).ToList() }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Targets without an ObjectKey stored nothing, and purged ones no longer exist, so neither
    /// becomes an item.
    /// </summary>
    private async Task<List<BackupExplorerItem>> ListAsync(CancellationToken cancellationToken)
        => (await historyStore.GetRecentAsync(int.MaxValue, cancellationToken).ConfigureAwait(false))
            .SelectMany(run => run.TargetResults
                .Where(target => target.ObjectKey is not null && target.PurgedAtUtc is null)
                .Select(target => new BackupExplorerItem(
                    run.RunId,
                    run.JobId,
                    run.JobName,
                    run.StartedAt,
                    run.Status,
                    target.SourceName,
                    target.SourceProvider,
                    target.TargetId,
                    target.TargetName,
                    target.TargetProvider,
                    target.Status,
                    target.SizeBytes,
                    target.ObjectKey,
                    target.Message,
                    target.ArtifactKind,
                    target.ParentRunId,
                    target.PurgeAfterUtc,
                    target.Sha256Checksum)))
            .ToList();
}
