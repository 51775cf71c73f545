/*
 * Starts, tracks and finishes backup runs. TryStart checks the job and the subscription and
 * maintenance stores, registers an ActiveRun under a lock and runs ExecuteAsync on the thread
 * pool. ExecuteAsync turns the job's enabled sources into work items, processes the pending ones
 * in parallel through ProcessItemAsync, then writes history, applies retention and calls every
 * notifier. ProcessItemAsync produces a file archive or database dump, may zip and encrypt it,
 * hashes it and uploads it to each target, and for file sources advances the full/incremental
 * chain. activeRuns and finishedRuns are shared between the background tasks and the callers of
 * CancelAsync and WaitForRunAsync, and status changes reach the status store as snapshots.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Application.History;
using Calritix.Backup.Application.Notifications;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Infrastructure.Storage;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Databases;
using Calritix.Backup.Shared.History;
using Calritix.Backup.Shared.Security;
using Calritix.Platform.ActivationClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Calritix.Backup.Infrastructure.Backup;

/// <summary>
/// Runs backup jobs: each source item (one database or one file source) becomes an artefact
/// that is compressed, encrypted when asked, checksummed and uploaded to every target of the
/// job. Progress goes to the status store, the outcome to the run history, and completed items
/// to a checkpoint so that an unfinished run can be resumed.
/// </summary>
public sealed class BackupRunOrchestrator : IBackupRunOrchestrator
{
    private readonly IBackupConfigurationStore configurationStore;
    private readonly IStorageProviderResolver storageResolver;
    private readonly IDatabaseProviderResolver databaseResolver;
    private readonly IBackupRunHistoryStore historyStore;
    private readonly IBackupServiceStatusStore statusStore;
    private readonly IResumableRunStateStore checkpointStore;
    private readonly FileBackupChainStateStore chainStore;
    private readonly BackupRetentionService retentionService;
    private readonly ISubscriptionAccessStateStore subscriptionAccessStore;
    private readonly IMaintenanceModeStateStore maintenanceStore;
    private readonly IReadOnlyList<IBackupCompletionNotifier> notifiers;
    private readonly string workRoot;
    private readonly ILogger logger;
    /// <summary>
    /// Runs not yet released, keyed by run id ignoring case. A run stays here, marked Finished,
    /// until its history, retention and notifications are done.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveRun> activeRuns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Completion tasks of released runs, so WaitForRunAsync can still answer after a run has left
    /// activeRuns. Nothing in this class removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<BackupRunResult>> finishedRuns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises the concurrency count and the registration in TryStart, so two simultaneous
    /// starts cannot both pass the MaxConcurrentRuns check.
    /// </summary>
    private readonly object startLock = new();

    public BackupRunOrchestrator(
        IBackupConfigurationStore configurationStore,
        IStorageProviderResolver storageResolver,
        IDatabaseProviderResolver databaseResolver,
        IBackupRunHistoryStore historyStore,
        IBackupServiceStatusStore statusStore,
        IResumableRunStateStore checkpointStore,
        FileBackupChainStateStore chainStore,
        BackupRetentionService retentionService,
        ISubscriptionAccessStateStore subscriptionAccessStore,
        IMaintenanceModeStateStore maintenanceStore,
        IEnumerable<IBackupCompletionNotifier> notifiers,
        BackupInfrastructureOptions options,
        ILogger<BackupRunOrchestrator>? logger = null)
    {
        this.configurationStore = configurationStore;
        this.storageResolver = storageResolver;
        this.databaseResolver = databaseResolver;
        this.historyStore = historyStore;
        this.statusStore = statusStore;
        this.checkpointStore = checkpointStore;
        this.chainStore = chainStore;
        this.retentionService = retentionService;
        this.subscriptionAccessStore = subscriptionAccessStore;
        this.maintenanceStore = maintenanceStore;
        this.notifiers = notifiers.ToList();
        // Each run gets its scratch directory under DataRoot/work/<runId>.
        workRoot = Path.Combine(options.DataRoot, "work");
        this.logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    public async Task<BackupServiceCommandResult> RunNowAsync(BackupServiceRunNowCommand command, CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(command.JobName))
        {
            // No job named (tray and dashboard "run now"): every enabled job starts.
            var started = configuration.Jobs.Where(item => item.IsEnabled)
                .Select(item => TryStart(item, configuration, command.DryRun, command.Resume, command.RequestedBy).Run)
                .OfType<ActiveRun>()
                .ToList();
            // Jobs that were refused drop out through OfType. The result reports how many runs
            // started but carries only the first run id.
            return started.Count == 0
                ? new BackupServiceCommandResult(false, "Başlatılabilecek aktif yedekleme işi yok.", ResultCode: BackupServiceCommandStatus.Rejected)
                : new BackupServiceCommandResult(true, $"{started.Count} yedekleme işi başlatıldı.", started[0].RunId, BackupServiceCommandStatus.Accepted);
        }

        // A match on id wins over a match on name. Both comparisons ignore case.
        var job = configuration.Jobs.FirstOrDefault(item => string.Equals(item.Id, command.JobName, StringComparison.OrdinalIgnoreCase))
            ?? configuration.Jobs.FirstOrDefault(item => string.Equals(item.Name, command.JobName, StringComparison.OrdinalIgnoreCase));
        if (job is null)
        {
            return new BackupServiceCommandResult(false, "Yedekleme işi bulunamadı: " + command.JobName, ResultCode: BackupServiceCommandStatus.Rejected);
        }

        var (run, refusal) = TryStart(job, configuration, command.DryRun, command.Resume, command.RequestedBy);
        // TryStart always gives a refusal text when it gives no run.
        return run is null
            ? new BackupServiceCommandResult(false, refusal!, ResultCode: BackupServiceCommandStatus.Rejected)
            : new BackupServiceCommandResult(true, $"\"{job.Name}\" yedeklemesi başlatıldı.", run.RunId, BackupServiceCommandStatus.Accepted);
    }

    public async Task<BackupRunResult?> RunScheduledAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var job = configuration.Jobs.FirstOrDefault(item => string.Equals(item.Id, jobId, StringComparison.OrdinalIgnoreCase));
        if (job is null)
        {
            return null;
        }

        // Scheduled runs never dry-run or resume. A refusal is only logged and comes back as null.
        var (run, refusal) = TryStart(job, configuration, dryRun: false, resume: false, "Zamanlayıcı");
        if (run is null)
        {
            logger.LogWarning("Scheduled run of {JobName} refused: {Reason}", job.Name, refusal);
            return null;
        }

        // The wait covers the whole run, including history, retention and notifications.
        // Cancelling this token ends the wait only, not the run.
        return await run.Done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<BackupServiceCommandResult> CancelAsync(BackupServiceCancelCommand command, CancellationToken cancellationToken = default)
    {
        // A run already marked Finished but not yet released can no longer be cancelled.
        if (!activeRuns.TryGetValue(command.RunId, out var run) || run.Finished)
        {
            return Task.FromResult(new BackupServiceCommandResult(false, "Çalışan yedekleme bulunamadı.", command.RunId, BackupServiceCommandStatus.Rejected));
        }

        logger.LogInformation("Backup run {RunId} cancelled by {RequestedBy}.", command.RunId, command.RequestedBy);
        // Cancellation is cooperative: the token is observed inside ExecuteAsync, and this reply
        // is sent before the run has actually stopped.
        run.Cancellation.Cancel();
        return Task.FromResult(new BackupServiceCommandResult(true, "Yedekleme iptal ediliyor.", command.RunId, BackupServiceCommandStatus.Accepted));
    }

    public async Task<BackupRunResult?> WaitForRunAsync(string runId, CancellationToken cancellationToken = default)
    {
        // Active runs are looked up first, then released ones. An unknown id gives null.
        var completion = activeRuns.TryGetValue(runId, out var run) ? run.Done.Task : finishedRuns.GetValueOrDefault(runId);
        return completion is null ? null : await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A disabled job, a blocked subscription, maintenance mode or a job at its MaxConcurrentRuns starts nothing.</summary>
    private (ActiveRun? Run, string? Refusal) TryStart(BackupJobOptions job, BackupConfiguration configuration, bool dryRun, bool resume, string requestedBy)
    {
        if (!job.IsEnabled)
        {
            return (null, $"\"{job.Name}\" işi pasif.");
        }

        // A store that returns nothing does not block; only a read with IsNewBackupBlocked set
        // refuses.
        if (subscriptionAccessStore.TryRead() is { IsNewBackupBlocked: true } access)
        {
            return (null, "Abonelik nedeniyle yeni yedekleme başlatılamıyor: " + access.Reason);
        }

        if (maintenanceStore.TryRead() is { IsActive: true })
        {
            return (null, "Platform bakım modunda; yeni yedekleme başlatılamıyor.");
        }

        lock (startLock)
        {
            // Finished runs still waiting for release do not count. A MaxConcurrentRuns of 0 or
            // less is treated as 1.
            var running = activeRuns.Values.Count(item => !item.Finished && string.Equals(item.JobId, job.Id, StringComparison.OrdinalIgnoreCase));
            if (running >= Math.Max(1, job.MaxConcurrentRuns))
            {
                return (null, $"\"{job.Name}\" işi zaten çalışıyor.");
            }

            // The id is the UTC start time to the second, a dash, and eight GUID hex characters,
            // so two starts in the same second still get different ids.
            var runId = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";
            var run = new ActiveRun(runId, job.Id, job.Name, DateTimeOffset.UtcNow, new CancellationTokenSource());
            // The run is registered before its task starts, so CancelAsync and WaitForRunAsync can
            // find it at once.
            activeRuns[runId] = run;
            logger.LogInformation("Backup run {RunId} of {JobName} started by {RequestedBy} (dry run: {DryRun}, resume: {Resume}).", runId, job.Name, requestedBy, dryRun, resume);
            // The task is not awaited. The caller gets the run handle and can wait on Done for the
            // result.
            _ = Task.Run(async () =>
            {
                BackupRunResult result;
                try
                {
                    // The run works from the configuration loaded by the caller when the run was
                    // started.
                    result = await ExecuteAsync(run, job, configuration, dryRun, resume).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    logger.LogError(exception, "Backup run {RunId} ended unexpectedly.", runId);
                    // An unexpected exception still goes through Finish, so the status store is
                    // updated, but this path appends no history entry.
                    result = Finish(run, BackupRunStatus.Failed, exception.Message, [], [], job);
                }

                // The run is released only after its history, retention and notifications, so
                // a waiter sees all of them.
                finishedRuns[runId] = run.Done.Task;
                // finishedRuns is filled before the run leaves activeRuns, so WaitForRunAsync
                // always finds it in one of the two. The result is set last.
                activeRuns.TryRemove(runId, out _);
                run.Done.TrySetResult(result);
            });
            return (run, null);
        }
    }

    private async Task<BackupRunResult> ExecuteAsync(ActiveRun run, BackupJobOptions job, BackupConfiguration configuration, bool dryRun, bool resume)
    {
        var token = run.Cancellation.Token;
        var workDirectory = Path.Combine(workRoot, run.RunId);
        // A job-level ransomware setting replaces the global one entirely.
        var protection = job.RansomwareProtection ?? configuration.RansomwareProtection;
        var items = BuildItems(job, configuration);
        // Only enabled targets that the job lists are used, matched by id ignoring case.
        var targets = configuration.StorageTargets.Where(target => target.IsEnabled && job.StorageTargetIds.Contains(target.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        // Keys of items that are done, whether restored from the checkpoint or finished in this
        // run. The dictionary serves as a thread-safe set.
        var completedKeys = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        var targetHistory = new ConcurrentBag<BackupTargetHistoryItem>();
        var targetResults = new ConcurrentBag<BackupTargetResult>();
        var databaseResults = new ConcurrentBag<DatabaseBackupResult>();
        var errors = new ConcurrentQueue<string>();
        var suspiciousReasons = new ConcurrentQueue<string>();
        BackupRunStatus status;
        try
        {
            // A run without items or targets fails through the general catch below.
            if (items.Count == 0 || targets.Count == 0)
            {
                throw new InvalidOperationException(items.Count == 0 ? "İşte aktif kaynak yok." : "İşte aktif hedef yok.");
            }

            // Resume uses the job's checkpoint when one exists. In every other case any old
            // checkpoint is dropped, so it cannot affect a later resume.
            if (resume && await checkpointStore.FindAsync(job.Id, token).ConfigureAwait(false) is { } checkpoint)
            {
                foreach (var key in checkpoint.CompletedItemKeys)
                {
                    completedKeys[key] = true;
                }
            }
            else
            {
                // Checkpoint writes use CancellationToken.None, so they are not skipped while the
                // run is being cancelled.
                await checkpointStore.RemoveAsync(job.Id, CancellationToken.None).ConfigureAwait(false);
            }

            foreach (var item in items)
            {
                // Items restored from the checkpoint show as Skipped and are not processed again.
                run.SetItem(item.Key, item.Label, completedKeys.ContainsKey(item.Key) ? BackupRunItemStatus.Skipped : BackupRunItemStatus.Queued);
            }

            Publish(run, BackupRunPhase.Preparing, "Yedekleme hazırlanıyor.");
            // A dry run only tests each target and returns straight from here. No history,
            // retention or notification follows; only the finally block cleans the work directory.
            if (dryRun)
            {
                foreach (var target in targets)
                {
                    await storageResolver.Resolve(target.Provider).TestAsync(target, token).ConfigureAwait(false);
                }

                return Finish(run, BackupRunStatus.Succeeded, "Deneme çalıştırması: kaynaklar ve hedefler hazır, yedek alınmadı.", [], [], job);
            }

            Publish(run, BackupRunPhase.Running, "Yedekleme çalışıyor.");
            var pending = items.Where(item => !completedKeys.ContainsKey(item.Key)).ToList();
            // A MaxParallelism of 0 or less runs one item at a time. Cancelling the run stops new
            // items and reaches running ones through itemToken.
            await Parallel.ForEachAsync(pending, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, job.MaxParallelism), CancellationToken = token }, async (item, itemToken) =>
            {
                run.SetItem(item.Key, item.Label, BackupRunItemStatus.Preparing);
                Publish(run, BackupRunPhase.Running, item.Label + " hazırlanıyor.");
                try
                {
                    var outcome = await ProcessItemAsync(run, job, configuration, protection, item, targets, workDirectory, itemToken).ConfigureAwait(false);
                    foreach (var entry in outcome.TargetHistory)
                    {
                        targetHistory.Add(entry);
                    }

                    foreach (var entry in outcome.TargetResults)
                    {
                        targetResults.Add(entry);
                    }

                    if (outcome.DatabaseResult is not null)
                    {
                        databaseResults.Add(outcome.DatabaseResult);
                    }

                    foreach (var reason in outcome.SuspiciousReasons)
                    {
                        suspiciousReasons.Enqueue($"{item.Label}: {reason}");
                    }

                    foreach (var error in outcome.Errors)
                    {
                        errors.Enqueue($"{item.Label}: {error}");
                    }

                    // The checkpoint is rewritten after each completed item with every key
                    // completed so far, so a resumed run repeats only the rest.
                    run.SetItem(item.Key, item.Label, outcome.Status);
                    if (outcome.Status == BackupRunItemStatus.Completed)
                    {
                        completedKeys[item.Key] = true;
                        await checkpointStore.SaveAsync(new ResumableRunState(job.Id, run.RunId, run.StartedAt, completedKeys.Keys.ToList(), DateTimeOffset.UtcNow), CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // An item failure is recorded and the other items go on. Cancellation is let
                    // through so the whole run ends as Cancelled.
                    errors.Enqueue($"{item.Label}: {exception.Message}");
                    run.SetItem(item.Key, item.Label, BackupRunItemStatus.Failed);
                    logger.LogError(exception, "Backup item {Item} of run {RunId} failed.", item.Label, run.RunId);
                }

                Publish(run, BackupRunPhase.Running, item.Label + " tamamlandı.");
            }).ConfigureAwait(false);

            // Example: all items completed and every upload succeeded gives Succeeded. One item
            // blocked while another uploaded gives Partial, as does a completed item with one
            // failed target. Nothing completed and no successful upload gives Failed. Items
            // restored from a checkpoint count as completed.
            var allDone = items.All(item => completedKeys.ContainsKey(item.Key));
            status = allDone && targetHistory.All(entry => entry.Status == BackupTargetStatus.Succeeded)
                ? BackupRunStatus.Succeeded
                : targetHistory.Any(entry => entry.Status == BackupTargetStatus.Succeeded) || completedKeys.Count > 0
                    ? BackupRunStatus.Partial
                    : BackupRunStatus.Failed;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation from the run's own token counts as Cancelled. Any other
            // OperationCanceledException reaches the general catch as Failed.
            status = BackupRunStatus.Cancelled;
        }
        catch (Exception exception)
        {
            errors.Enqueue(exception.Message);
            status = BackupRunStatus.Failed;
            logger.LogError(exception, "Backup run {RunId} failed.", run.RunId);
        }
        finally
        {
            // The scratch directory is removed whatever the outcome; deletion errors are ignored.
            TryDeleteDirectory(workDirectory);
        }

        // A failure message includes at most five errors and ransomware reasons, joined by " | ".
        var message = status switch
        {
            BackupRunStatus.Succeeded => $"Yedekleme tamamlandı ({completedKeys.Count} öğe).",
            BackupRunStatus.Cancelled => "Yedekleme iptal edildi.",
            _ => $"Yedekleme {(status == BackupRunStatus.Partial ? "kısmen" : "hiç")} tamamlanamadı. " + string.Join(" | ", errors.Concat(suspiciousReasons).Take(5)),
        };

        // A checkpoint survives only if the run did not succeed and at least one item completed,
        // which includes cancelled runs. Otherwise it is removed, so the next resume starts fresh.
        var hasCheckpoint = status != BackupRunStatus.Succeeded && !completedKeys.IsEmpty;
        if (!hasCheckpoint)
        {
            await checkpointStore.RemoveAsync(job.Id, CancellationToken.None).ConfigureAwait(false);
        }

        // Finish runs before the history write, so the status store already shows the run as done
        // while it is still in activeRuns.
        var result = Finish(run, status, message, databaseResults.ToList(), targetResults.ToList(), job);
        var databaseNames = databaseResults.Select(item => item.DatabaseName).Distinct().ToList();
        // Size is summed over successful uploads only, and entries are sorted by source, then by
        // target name. CancellationToken.None keeps a cancelled run from going unrecorded.
        await historyStore.AppendAsync(new BackupRunHistoryItem(
            run.RunId,
            status,
            run.StartedAt,
            result.FinishedAt,
            message,
            databaseNames.Count > 0 ? string.Join(", ", databaseNames) : null,
            targetHistory.Where(entry => entry.Status == BackupTargetStatus.Succeeded).Sum(entry => entry.SizeBytes),
            targetHistory.OrderBy(entry => entry.SourceName).ThenBy(entry => entry.TargetName).ToList(),
            job.Id,
            job.Name,
            hasCheckpoint,
            !suspiciousReasons.IsEmpty,
            suspiciousReasons.IsEmpty ? null : suspiciousReasons.ToList()), CancellationToken.None).ConfigureAwait(false);

        try
        {
            // Retention runs after the history append, so the new run is part of its pass.
            // Retention failures are only logged.
            await retentionService.ApplyAsync(job, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Retention after run {RunId} failed.", run.RunId);
        }

        // Notifiers are called one after another, and one that throws does not stop the rest.
        foreach (var notifier in notifiers)
        {
            try
            {
                await notifier.NotifyBackupCompletedAsync(configuration, result, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Run notification via {Notifier} failed.", notifier.GetType().Name);
            }
        }

        return result;
    }

    private async Task<ItemOutcome> ProcessItemAsync(
        ActiveRun run,
        BackupJobOptions job,
        BackupConfiguration configuration,
        RansomwareProtectionOptions protection,
        WorkItem item,
        IReadOnlyList<StorageTargetOptions> targets,
        string workDirectory,
        CancellationToken cancellationToken)
    {
        // Each item gets its own GUID subdirectory, so parallel items never share file names.
        var itemDirectory = Path.Combine(workDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(itemDirectory);
        run.SetItem(item.Key, item.Label, BackupRunItemStatus.Running);
        string artefactPath;
        string sourceProvider;
        var kind = FileBackupArtifactKind.Full;
        string? parentRunId = null;
        DatabaseBackupResult? databaseResult = null;
        FileBackupChainManifest? manifest = null;
        // BuildItems sets exactly one of FileSource and DatabaseSource, and the encrypt flag comes
        // from whichever is set.
        var encrypt = item.FileSource?.Encrypt ?? item.DatabaseSource!.Encrypt;
        if (item.FileSource is { } fileSource)
        {
            sourceProvider = "FileSystem";
            var chain = chainStore.Find(job.Id, fileSource.Id);
            // Example with FullBackupIntervalRuns 4: a chain at 2 incrementals gives 2 + 1 < 4, so
            // this run is incremental. At 3 the test 4 < 4 fails and a full backup is made.
            // Without a stored chain, or outside Incremental mode, the backup is full.
            if (job.FileBackupMode == FileBackupMode.Incremental && chain is not null && chain.IncrementalsSinceFull + 1 < Math.Max(1, job.FullBackupIntervalRuns))
            {
                kind = FileBackupArtifactKind.Incremental;
                // The incremental points back to the run that wrote the last manifest.
                parentRunId = chain.LastManifest.RunId;
            }

            // The archive is written inside the item directory and named after the sanitised
            // source name and the run id.
            var archive = await FileSourceArchiveBuilder.BuildAsync(
                fileSource,
                run.RunId,
                parentRunId,
                kind,
                chain?.LastManifest,
                Path.Combine(itemDirectory, $"{SafeName(fileSource.Name)}-{run.RunId}.zip"),
                cancellationToken).ConfigureAwait(false);
            manifest = archive.Manifest;
            // The checks use the new archive and the previous manifest, and they run before
            // anything is uploaded.
            var reasons = CheckRansomware(protection, archive, chain?.LastManifest);
            if (reasons.Count > 0)
            {
                // A source that looks encrypted by ransomware is not uploaded, so it cannot
                // push out good backups through retention.
                return new ItemOutcome(BackupRunItemStatus.Blocked, [], [], null, reasons, ["Fidye yazılımı şüphesiyle yedek yüklenmedi."]);
            }

            artefactPath = archive.ArchivePath;
        }
        else
        {
            var source = item.DatabaseSource!;
            sourceProvider = source.Provider.ToString();
            // The dump is written into this item's directory.
            databaseResult = await databaseResolver.Resolve(source.Provider).BackupAsync(source, item.DatabaseName!, itemDirectory, cancellationToken).ConfigureAwait(false);
            artefactPath = databaseResult.FilePath;
            // A dump is zipped when compression is requested, or when ZipAes encryption needs a
            // zip to work on. In the second case the entry is stored without compression.
            if (source.Compress || (encrypt && configuration.Encryption.Format == BackupEncryptionFormat.ZipAes))
            {
                artefactPath = Path.Combine(itemDirectory, Path.GetFileName(databaseResult.FilePath) + ".zip");
                // The using declaration closes the zip at the end of this if block, before
                // encryption and hashing read the file.
                using var zip = ZipFile.Open(artefactPath, ZipArchiveMode.Create);
                zip.CreateEntryFromFile(databaseResult.FilePath, Path.GetFileName(databaseResult.FilePath), source.Compress ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
            }
        }

        if (encrypt)
        {
            // Encryption may rename the artefact, so the returned path is used from here on.
            artefactPath = await EncryptAsync(configuration.Encryption, artefactPath, cancellationToken).ConfigureAwait(false);
        }

        // The checksum covers the final, possibly encrypted, file and is stored in every target's
        // history entry.
        var checksum = await ComputeSha256Async(artefactPath, cancellationToken).ConfigureAwait(false);
        var size = new FileInfo(artefactPath).Length;
        var fileName = Path.GetFileName(artefactPath);
        var history = new List<BackupTargetHistoryItem>();
        var results = new List<BackupTargetResult>();
        var errors = new List<string>();
        Publish(run, BackupRunPhase.Uploading, item.Label + " hedeflere yükleniyor.");
        foreach (var target in targets)
        {
            // Each target gets its own object key, built from the run id, the start time and the
            // file name.
            var objectKey = ObjectKeyBuilder.Build(target, run.RunId, run.StartedAt, fileName);
            var targetStatus = BackupTargetStatus.Succeeded;
            var message = "Yüklendi.";
            try
            {
                await storageResolver.Resolve(target.Provider).UploadAsync(target, objectKey, artefactPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failed upload is recorded and the next target is still tried. Cancellation
                // aborts the whole item.
                targetStatus = BackupTargetStatus.Failed;
                message = exception.Message;
                errors.Add($"{target.Name}: {exception.Message}");
            }

            history.Add(new BackupTargetHistoryItem(target.Id, target.Name, target.Provider, targetStatus, item.SourceName, sourceProvider, objectKey, size, message, checksum, kind, parentRunId));
            results.Add(new BackupTargetResult(target.Id, target.Name, target.Provider, targetStatus, message, objectKey, size));
        }

        // One successful target is enough for the item to count as Completed.
        var uploaded = history.Any(entry => entry.Status == BackupTargetStatus.Succeeded);
        if (uploaded && manifest is not null)
        {
            // The chain advances only after an upload. A full backup resets the count to 0; an
            // incremental adds one to the stored count.
            chainStore.Save(job.Id, item.FileSource!.Id, new FileBackupChainState(manifest, kind == FileBackupArtifactKind.Incremental ? chainStore.Find(job.Id, item.FileSource.Id)!.IncrementalsSinceFull + 1 : 0));
        }

        return new ItemOutcome(uploaded ? BackupRunItemStatus.Completed : BackupRunItemStatus.Failed, history, results, databaseResult, [], errors);
    }

    private static List<string> CheckRansomware(RansomwareProtectionOptions protection, FileArchiveResult archive, FileBackupChainManifest? previous)
    {
        var reasons = new List<string>();
        reasons.AddRange(RansomwareHeuristics.CheckExtensions(protection, archive.ChangedFilePaths));
        if (previous is not null)
        {
            // The change count is the number of previous files that are missing from the new
            // manifest or have a different recorded value. It is passed together with the previous
            // file count, for example 200 changed out of 1000.
            reasons.AddRange(RansomwareHeuristics.CheckChangeRate(
                protection,
                previous.Files.Count,
                previous.Files.Count(entry => !archive.Manifest.Files.TryGetValue(entry.Key, out var now) || now != entry.Value)));
        }

        // Each changed path comes with a factory that opens the file only when the check asks for
        // it.
        reasons.AddRange(RansomwareHeuristics.CheckEntropy(protection, archive.ChangedFilePaths.Select(path => (path, (Func<Stream>)(() => File.OpenRead(path))))));
        return reasons;
    }

    /// <summary>An encrypted source with no password set fails instead of being stored in the clear.</summary>
    private static async Task<string> EncryptAsync(EncryptionOptions encryption, string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(encryption.Password))
        {
            throw new InvalidOperationException("Kaynak şifreli yedeklenecek ama yedek şifreleme parolası tanımlı değil.");
        }

        // ZipAes writes an "aes-" copy next to the zip and then moves it back to the original
        // name, so the artefact keeps its .zip name.
        if (encryption.Format == BackupEncryptionFormat.ZipAes)
        {
            var encryptedZip = Path.Combine(Path.GetDirectoryName(path)!, "aes-" + Path.GetFileName(path));
            await ZipAesEncryptor.EncryptZipAsync(path, encryptedZip, encryption.Password, cancellationToken).ConfigureAwait(false);
            File.Delete(path);
            File.Move(encryptedZip, path);
            return path;
        }

        // The other format appends its own extension and removes the unencrypted file.
        var encryptedPath = path + BackupFileEncryptor.FileExtension;
        await BackupFileEncryptor.EncryptFileAsync(path, encryptedPath, encryption.Password, cancellationToken).ConfigureAwait(false);
        File.Delete(path);
        return encryptedPath;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file. The orchestrator and BackupDownloadService
    /// both use it.
    /// </summary>
    internal static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    private static List<WorkItem> BuildItems(BackupJobOptions job, BackupConfiguration configuration)
    {
        var items = new List<WorkItem>();
        foreach (var source in configuration.DatabaseSources.Where(source => source.IsEnabled && job.DatabaseSourceIds.Contains(source.Id, StringComparer.OrdinalIgnoreCase)))
        {
            // A source with no listed database names yields one item with an empty database name,
            // labelled with the source name alone.
            foreach (var database in source.Connection.DatabaseNames.DefaultIfEmpty(string.Empty))
            {
                // The checkpoint stores these keys, so a resume skips only items whose key matches
                // exactly.
                items.Add(new WorkItem($"db:{source.Id}:{database}", string.IsNullOrEmpty(database) ? source.Name : $"{source.Name} / {database}", source.Name, source, database, null));
            }
        }

        foreach (var source in configuration.FileSystemSources.Where(source => source.IsEnabled && job.FileSystemSourceIds.Contains(source.Id, StringComparer.OrdinalIgnoreCase)))
        {
            items.Add(new WorkItem($"file:{source.Id}", source.Name, source.Name, null, null, source));
        }

        return items;
    }

    private BackupRunResult Finish(ActiveRun run, BackupRunStatus status, string message, IReadOnlyList<DatabaseBackupResult> databaseResults, IReadOnlyList<BackupTargetResult> targetResults, BackupJobOptions job)
    {
        // Set before the status update, so this run is left out of the choice below and Publish
        // stops sending its snapshots.
        run.Finished = true;
        var result = new BackupRunResult(run.RunId, status, run.StartedAt, DateTimeOffset.UtcNow, databaseResults, targetResults, message);
        // The most recently started unfinished run takes over the status store. With none left,
        // the store is cleared with this run's summary.
        var other = activeRuns.Values.Where(item => !item.Finished).OrderByDescending(item => item.StartedAt).FirstOrDefault();
        if (other is not null)
        {
            statusStore.SetCurrentRun(other.Snapshot());
        }
        else
        {
            statusStore.ClearCurrentRun(BackupServiceState.Ready, $"Son çalıştırma ({job.Name}): {message}");
        }

        logger.LogInformation("Backup run {RunId} of {JobName} finished: {Status}.", run.RunId, job.Name, status);
        return result;
    }

    private void Publish(ActiveRun run, BackupRunPhase phase, string message)
    {
        run.Phase = phase;
        run.Message = message;
        // A finished run's snapshot is not sent, so a late Publish from a parallel item cannot
        // bring back a run that is already cleared.
        if (!run.Finished)
        {
            statusStore.SetCurrentRun(run.Snapshot());
        }
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and whitespace become '-', so "My Files" becomes
        // "My-Files". An empty name falls back to a fixed default.
        var safe = new string(name.Select(character => invalid.Contains(character) || char.IsWhiteSpace(character) ? '-' : character).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "kaynak" : safe;
    }

    /// <summary>
    /// Best-effort cleanup: a missing directory, or an I/O or access error while deleting, is
    /// ignored.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Key identifies the item in checkpoints and snapshots, Label is shown in progress, and
    /// SourceName goes into history.
    /// </summary>
    private sealed record WorkItem(string Key, string Label, string SourceName, DatabaseSourceOptions? DatabaseSource, string? DatabaseName, FileSystemSourceOptions? FileSource);

    private sealed record ItemOutcome(
        BackupRunItemStatus Status,
        IReadOnlyList<BackupTargetHistoryItem> TargetHistory,
        IReadOnlyList<BackupTargetResult> TargetResults,
        DatabaseBackupResult? DatabaseResult,
        IReadOnlyList<string> SuspiciousReasons,
        IReadOnlyList<string> Errors);

    /// <summary>
    /// Mutable state of one run, shared by the background task, the parallel item workers and the
    /// callers.
    /// </summary>
    private sealed class ActiveRun(string runId, string jobId, string jobName, DateTimeOffset startedAt, CancellationTokenSource cancellation)
    {
        private readonly ConcurrentDictionary<string, BackupRunItemSnapshot> items = new(StringComparer.Ordinal);
        /// <summary>
        /// order keeps the first-seen order of items for snapshots, since the dictionary has none.
        /// It also serves as the lock for both collections.
        /// </summary>
        private readonly List<string> order = [];

        public string RunId { get; } = runId;

        public string JobId { get; } = jobId;

        public DateTimeOffset StartedAt { get; } = startedAt;

        public CancellationTokenSource Cancellation { get; } = cancellation;

        /// <summary>
        /// Continuations run asynchronously, so setting the result in TryStart's task does not run
        /// waiters inline.
        /// </summary>
        public TaskCompletionSource<BackupRunResult> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Volatile because the run task sets it while TryStart, CancelAsync, Finish and Publish
        /// read it on other threads.
        /// </summary>
        public volatile bool Finished;

        public BackupRunPhase Phase { get; set; } = BackupRunPhase.Preparing;

        public string Message { get; set; } = string.Empty;

        public void SetItem(string key, string label, BackupRunItemStatus status)
        {
            lock (order)
            {
                // A repeated key updates its status without moving its place in the order.
                if (!items.ContainsKey(key))
                {
                    order.Add(key);
                }

                items[key] = new BackupRunItemSnapshot(label, status);
            }
        }

        public BackupRunSnapshot Snapshot()
        {
            lock (order)
            {
                return new BackupRunSnapshot(RunId, JobId, jobName, Phase, StartedAt, Message, order.Select(key => items[key]).ToList());
            }
        }
    }
}
