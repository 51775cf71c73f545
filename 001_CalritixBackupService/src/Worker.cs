/*
 * Keeps the backup service's published status in step with its lifecycle, all through the shared
 * status store. At start it first closes out a run left unfinished by the previous process,
 * writing it to history when possible. Then, once the cloud recovery gate resolves, it loads the
 * configuration, asks the scheduler to schedule each eligible job and publishes one summary state.
 * After that it only refreshes a heartbeat until stop. Cancellation, a settings-decryption failure
 * and any other error each end with their own state.
 */
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.History;
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Application.Scheduling;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.History;
using Calritix.Backup.Shared.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Service;

public class Worker : BackgroundService
{
    /// <summary>
    /// At this interval the heartbeat loop calls Touch on the status store, so a 30 second gap
    /// between refreshes is normal while the service waits for schedule triggers.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly IBackupConfigurationStore configurationStore;
    private readonly IBackupJobScheduler backupJobScheduler;
    private readonly IBackupServiceStatusStore statusStore;
    private readonly IBackupRunHistoryStore historyStore;
    private readonly IResumableRunStateStore resumableRunStateStore;
    private readonly ICloudRecoveryGate cloudRecoveryGate;
    private readonly ILogger<Worker> logger;

    public Worker(
        IBackupConfigurationStore configurationStore,
        IBackupJobScheduler backupJobScheduler,
        IBackupServiceStatusStore statusStore,
        IBackupRunHistoryStore historyStore,
        IResumableRunStateStore resumableRunStateStore,
        ICloudRecoveryGate cloudRecoveryGate,
        ILogger<Worker> logger)
    {
        this.configurationStore = configurationStore;
        this.backupJobScheduler = backupJobScheduler;
        this.statusStore = statusStore;
        this.historyStore = historyStore;
        this.resumableRunStateStore = resumableRunStateStore;
        this.cloudRecoveryGate = cloudRecoveryGate;
        this.logger = logger;
    }

    /// <summary>
    /// The interrupted run is recorded while the host starts this service, before it starts the
    /// command channel registered after it, so no command of this process is taken for a run of
    /// the previous one. Any exception it lets through fails the start.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Starting is published before interrupted-run detection, so readers see it while the
        // previous run is still being written to history.
        this.statusStore.SetState(BackupServiceState.Starting, "Yedekleme servisi başlatılıyor.");
        // Awaited before base.StartAsync, so ExecuteAsync cannot begin scheduling until the
        // previous run has been cleared from the status store.
        await this.DetectInterruptedRunAsync(cancellationToken).ConfigureAwait(false);
        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Nothing is loaded or scheduled until the gate resolves. A stop during the wait ends
            // in the cancellation catch, then Stopped.
            await this.cloudRecoveryGate.WaitForResolutionAsync(stoppingToken).ConfigureAwait(false);

            // A decryption failure here goes to the dedicated catch before any job is scheduled,
            // and the heartbeat loop never runs.
            var configuration = await this.configurationStore.LoadAsync(stoppingToken).ConfigureAwait(false);
            var scheduledJobCount = 0;
            var failedJobCount = 0;

            foreach (var job in configuration.Jobs)
            {
                // Skipped jobs are counted in neither counter. If every job is skipped, the
                // summary falls through to the second Idle branch.
                if (!job.IsEnabled || job.ScheduleKind == BackupScheduleKind.Manual)
                {
                    this.logger.LogInformation(
                        "Backup job skipped by service scheduler: {JobId} {JobName}",
                        job.Id,
                        job.Name);
                    continue;
                }

                // Each job has its own try, so one failing schedule does not stop the remaining
                // jobs from being scheduled.
                try
                {
                    // The same RunMissedScheduleOnServiceStart setting from the configuration is
                    // passed for every job.
                    await this.backupJobScheduler.ScheduleAsync(
                        job,
                        configuration.Scheduling.RunMissedScheduleOnServiceStart,
                        stoppingToken).ConfigureAwait(false);

                    scheduledJobCount++;
                    this.logger.LogInformation(
                        "Backup job scheduled: {JobId} {JobName}",
                        job.Id,
                        job.Name);
                }
                catch (Exception ex)
                {
                    failedJobCount++;
                    // This per-job Error state is visible only until the summary below replaces
                    // it. The summary stays Error whenever any job failed.
                    this.statusStore.SetState(BackupServiceState.Error, "Yedekleme işi zamanlanamadı: " + job.Name);
                    this.logger.LogError(
                        ex,
                        "Backup job schedule failed: {JobId} {JobName}",
                        job.Id,
                        job.Name);
                }
            }

            // Checks run in order: no jobs configured, then nothing scheduled, then a partial
            // failure, then all jobs scheduled. Example: 3 enabled jobs with 1 failure gives Error
            // with "scheduled 2, failed 1". If every job fails, the state is Error with a
            // scheduled count of 0.
            if (configuration.Jobs.Count == 0)
            {
                this.statusStore.SetState(BackupServiceState.Idle, "Yedekleme işi tanımlı değil.");
            }
            else if (scheduledJobCount == 0 && failedJobCount == 0)
            {
                // Example: two configured jobs, one disabled and one Manual, leave both counters
                // at 0 and land here.
                this.statusStore.SetState(BackupServiceState.Idle, "Zamanlanmış aktif yedekleme işi yok.");
            }
            else if (failedJobCount > 0)
            {
                this.statusStore.SetState(
                    BackupServiceState.Error,
                    $"Servis kısmi hazır. Zamanlanan iş: {scheduledJobCount}, hatalı iş: {failedJobCount}");
            }
            else
            {
                this.statusStore.SetState(BackupServiceState.Ready, $"Servis hazır. Zamanlanan iş sayısı: {scheduledJobCount}");
            }

            this.logger.LogInformation(
                "Calritix Backup service started with {ConfiguredJobCount} configured job(s), {ScheduledJobCount} scheduled job(s), {FailedJobCount} failed job(s).",
                configuration.Jobs.Count,
                scheduledJobCount,
                failedJobCount);

            // Only a liveness heartbeat here: the service mostly waits for schedule triggers.
            using var heartbeatTimer = new PeriodicTimer(HeartbeatInterval);
            // The loop leaves only through cancellation. WaitForNextTickAsync then throws, and the
            // cancellation catch below handles it.
            while (await heartbeatTimer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                this.statusStore.Touch();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The when filter matches only cancellation caused by stoppingToken. Any other
            // OperationCanceledException reaches the general catch and is reported as Error.
            this.statusStore.SetState(BackupServiceState.Stopping, "Yedekleme servisi durduruluyor.");
        }
        catch (Calritix.Platform.Common.Security.LocalSecretKeyException ex)
        {
            // The failure kind is mapped to a user-facing message by DescribeSecretFailure, while
            // the log keeps the raw Failure value.
            this.statusStore.SetState(BackupServiceState.Error, DescribeSecretFailure(ex));
            this.logger.LogError(ex, "Backup configuration could not be decrypted ({Failure}).", ex.Failure);
        }
        catch (Exception ex)
        {
            // The exception is logged and recorded but not rethrown, so ExecuteAsync completes
            // normally and the host gets no fault from this task.
            this.statusStore.SetState(BackupServiceState.Error, ex.Message);
            this.logger.LogError(ex, "Calritix Backup service failed.");
        }
        finally
        {
            // Whenever a stop has been requested, Stopped replaces whatever state the try or catch
            // set, including Stopping or Error. Without a stop, an Error state stays.
            if (stoppingToken.IsCancellationRequested)
            {
                this.statusStore.SetState(BackupServiceState.Stopped, "Yedekleme servisi durduruldu.");
            }
        }
    }

    /// <summary>
    /// Reads the run the previous process left in the status store, records it as Interrupted and
    /// always clears it. A missing run means the last process finished cleanly or never started a
    /// run.
    /// </summary>
    private async Task DetectInterruptedRunAsync(CancellationToken stoppingToken)
    {
        var previousRun = this.statusStore.Current.CurrentRun;
        if (previousRun is null)
        {
            return;
        }

        // A run that was in the Downloading phase is cleared with no history entry and no
        // checkpoint lookup.
        if (previousRun.Phase == BackupRunPhase.Downloading)
        {
            this.statusStore.ClearCurrentRun(BackupServiceState.Ready, "Önceki indirme işlemi yarıda kesildi.");
            return;
        }

        try
        {
            // The short-circuit skips FindAsync when JobId is blank, so the lookup never gets a
            // null or empty job id. A run without a job id is recorded with no checkpoint.
            var hasResumableCheckpoint = !string.IsNullOrWhiteSpace(previousRun.JobId)
                && await this.resumableRunStateStore.FindAsync(previousRun.JobId!, stoppingToken).ConfigureAwait(false) is not null;

            // The end time is the moment of detection at startup, not the moment the previous
            // process actually stopped.
            await this.historyStore.AppendAsync(
                new BackupRunHistoryItem(
                    previousRun.RunId,
                    BackupRunStatus.Interrupted,
                    previousRun.StartedAt,
                    DateTimeOffset.UtcNow,
                    "Servis, bu çalıştırma tamamlanmadan yeniden başladı (muhtemelen çökme/elektrik kesintisi/redeploy). Son bilinen durum: " + previousRun.Message,
                    JobId: previousRun.JobId,
                    JobName: previousRun.JobName,
                    HasResumableCheckpoint: hasResumableCheckpoint),
                stoppingToken).ConfigureAwait(false);

            this.logger.LogWarning(
                "Detected an interrupted backup run from a previous process (RunId: {RunId}, JobId: {JobId}); recorded as Interrupted in history. HasResumableCheckpoint={HasResumableCheckpoint}",
                previousRun.RunId,
                previousRun.JobId,
                hasResumableCheckpoint);
        }
        catch (Exception ex)
        {
            // A failure to look up or write history is logged and swallowed, so service start
            // continues.
            this.logger.LogError(ex, "Failed to record interrupted backup run history for RunId {RunId}.", previousRun.RunId);
        }
        finally
        {
            // Clearing happens even when recording failed, so the same run is not found and
            // recorded again at the next start.
            this.statusStore.ClearCurrentRun(BackupServiceState.Ready, "Önceki çalıştırma yarıda kesilmiş olarak işaretlendi.");
        }
    }

    /// <summary>
    /// AccessDenied gets its own advice about running as a Windows service or as administrator.
    /// KeyMissing and KeyMismatch share a message. Any other failure is described as corrupted
    /// settings.
    /// </summary>
    private static string DescribeSecretFailure(Calritix.Platform.Common.Security.LocalSecretKeyException ex) =>
        ex.Failure switch
        {
            Calritix.Platform.Common.Security.LocalSecretKeyFailure.AccessDenied =>
                "Kayıtlı ayarların anahtarına erişilemedi. Servisi Windows hizmeti olarak (ya da yönetici olarak) çalıştırın.",
            Calritix.Platform.Common.Security.LocalSecretKeyFailure.KeyMissing or
            Calritix.Platform.Common.Security.LocalSecretKeyFailure.KeyMismatch =>
                "Kayıtlı ayarlar bu kurulumun anahtarıyla açılamadı (dosya başka bir kurulumdan/hesaptan gelmiş olabilir). backup-settings.enc dosyasını kaldırıp servisi yeniden başlatın; ayarlar buluttan geri yüklenebilir ya da yeniden girilebilir.",
            _ => "Kayıtlı ayarlar bozulmuş görünüyor. backup-settings.enc dosyasını kaldırıp servisi yeniden başlatın; ayarlar buluttan geri yüklenebilir ya da yeniden girilebilir.",
        };
}
