/*
 * Applies retention to run history and deletes expired artefacts from storage. ApplyAsync walks
 * the whole run history. Entries of the given job older than RetentionDays get a PurgeAfterUtc of
 * now plus HoldPeriod. Entries of any run whose PurgeAfterUtc has passed are deleted through their
 * storage provider and stamped with PurgedAtUtc. PurgeAsync deletes one artefact, named by run,
 * target and object key, without looking at its hold date. Changed runs are rebuilt with `with`
 * copies of their target entries and written back through ReplaceAsync.
 */
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.History;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.History;

namespace Calritix.Backup.Infrastructure.Backup;

/// <summary>
/// Retention in two steps: artefacts older than the job's RetentionDays go to hold ("Silinmiş
/// Yedekler") with PurgeAfterUtc; once that date passes they are deleted from their target.
/// The user can purge a held artefact at once or take it back from hold.
/// </summary>
public sealed class BackupRetentionService : IBackupRetentionHoldPurger
{
    /// <summary>
    /// The time between an artefact being held and becoming due for deletion.
    /// </summary>
    public static readonly TimeSpan HoldPeriod = TimeSpan.FromDays(7);
    private readonly IBackupRunHistoryStore historyStore;
    private readonly IBackupConfigurationStore configurationStore;
    private readonly IStorageProviderResolver storageResolver;
    private readonly TimeProvider timeProvider;

    public BackupRetentionService(IBackupRunHistoryStore historyStore, IBackupConfigurationStore configurationStore, IStorageProviderResolver storageResolver, TimeProvider? timeProvider = null)
    {
        this.historyStore = historyStore;
        this.configurationStore = configurationStore;
        this.storageResolver = storageResolver;
        // Without an injected TimeProvider the system clock supplies "now".
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Holds the job's expired artefacts and purges every hold whose time has come. Returns how many were purged.</summary>
    public async Task<int> ApplyAsync(BackupJobOptions job, CancellationToken cancellationToken = default)
    {
        // One "now" serves the whole pass, so every hold and purge in it gets the same timestamp.
        var now = timeProvider.GetUtcNow();
        var configuration = await configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var purged = 0;
        // int.MaxValue asks for the full history, so runs of every job are visited. Only the
        // expiry test is tied to this job; due purges apply to any run.
        foreach (var run in await historyStore.GetRecentAsync(int.MaxValue, cancellationToken).ConfigureAwait(false))
        {
            // Example: a run started with RetentionDays 30 expires once 30 days have passed.
            // RetentionDays of 0 or less disables holding for this job.
            var expires = job.RetentionDays > 0
                && string.Equals(run.JobId, job.Id, StringComparison.OrdinalIgnoreCase)
                && run.StartedAt.AddDays(job.RetentionDays) <= now;
            var changed = false;
            var targets = new List<BackupTargetHistoryItem>();
            foreach (var item in run.TargetResults)
            {
                var updated = item;
                // Entries already purged and entries without an object key are never touched.
                if (item.PurgedAtUtc is null && item.ObjectKey is not null)
                {
                    // An entry is held in one pass and can only be deleted in a later one, because
                    // the else branch is skipped whenever the entry is held here. Retention-exempt
                    // entries are not held.
                    if (expires && item.PurgeAfterUtc is null && !item.IsRetentionExempt)
                    {
                        updated = item with { PurgeAfterUtc = now + HoldPeriod };
                    }
                    else if (item.PurgeAfterUtc <= now && await TryDeleteAsync(configuration, item, cancellationToken).ConfigureAwait(false))
                    {
                        // A null PurgeAfterUtc compares as false, so only held entries reach
                        // deletion. A refused delete leaves the entry held for the next pass.
                        updated = item with { PurgedAtUtc = now };
                        purged++;
                    }
                }

                // `with` always creates a new instance, so reference identity shows whether an
                // entry changed. The run is written back only when at least one entry changed.
                changed |= !ReferenceEquals(updated, item);
                targets.Add(updated);
            }

            if (changed)
            {
                await historyStore.ReplaceAsync(run with { TargetResults = targets }, cancellationToken).ConfigureAwait(false);
            }
        }

        return purged;
    }

    public async Task<bool> PurgeAsync(string runId, string targetId, string objectKey, CancellationToken cancellationToken = default)
    {
        // The run is found by an id match, ignoring case, across the whole searched history.
        var run = (await historyStore.SearchAsync(new BackupRunHistoryQuery(Take: int.MaxValue), cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(item => string.Equals(item.RunId, runId, StringComparison.OrdinalIgnoreCase));
        // Entries already purged do not match, so calling again for the same artefact returns
        // false.
        var target = run?.TargetResults.FirstOrDefault(item => IsArtefact(item, targetId, objectKey) && item.PurgedAtUtc is null);
        if (run is null || target is null)
        {
            return false;
        }

        var configuration = await configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A target missing from the configuration throws here, and a provider delete failure
        // propagates. History is changed only after the delete has returned.
        var options = configuration.StorageTargets.FirstOrDefault(item => string.Equals(item.Id, targetId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Yedeğin bulunduğu hedef artık tanımlı değil.");
        await storageResolver.Resolve(options.Provider).DeleteAsync(options, objectKey, cancellationToken).ConfigureAwait(false);
        var now = timeProvider.GetUtcNow();
        // The matched entry is found again by reference, so only that entry gets PurgedAtUtc.
        await historyStore.ReplaceAsync(run with
        {
            TargetResults = run.TargetResults.Select(item => ReferenceEquals(item, target) ? item with { PurgedAtUtc = now } : item).ToList(),
        }, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The target id ignores case, but the object key must match exactly.
    /// </summary>
    internal static bool IsArtefact(BackupTargetHistoryItem item, string targetId, string objectKey)
        => string.Equals(item.TargetId, targetId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.ObjectKey, objectKey, StringComparison.Ordinal);

    /// <summary>A target that refuses (write protection still running) keeps the artefact held for a later try.</summary>
    private async Task<bool> TryDeleteAsync(BackupConfiguration configuration, BackupTargetHistoryItem item, CancellationToken cancellationToken)
    {
        // A target no longer in the configuration cannot be deleted from, so the entry stays held.
        var options = configuration.StorageTargets.FirstOrDefault(target => string.Equals(target.Id, item.TargetId, StringComparison.OrdinalIgnoreCase));
        if (options is null)
        {
            return false;
        }

        try
        {
            await storageResolver.Resolve(options.Provider).DeleteAsync(options, item.ObjectKey!, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            // These exception types count as a refusal. Any other exception propagates out of
            // ApplyAsync.
            return false;
        }
    }
}
