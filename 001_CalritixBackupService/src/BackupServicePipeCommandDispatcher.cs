/*
 * Routes each decoded channel request to the run orchestrator, download service, configuration and
 * history stores, cloud recovery coordinator or Defender exclusion coordinator, and wraps the
 * outcome in a response. A command whose payload is null falls to the default branch and gets a
 * Rejected result instead of reaching a service. Any exception except cancellation of the
 * request's own token becomes a Failed result carrying the exception message. Changed settings are
 * rescheduled here only when the cloud recovery gate is already resolved. Before that, the
 * coordinator is told to resolve the gate, and it keeps the jobs off the scheduler.
 */
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.History;
using Calritix.Backup.Application.Scheduling;
using Calritix.Backup.Application.Security;
using Calritix.Backup.Application.ServiceControl;

namespace Calritix.Backup.Service;

/// <summary>
/// Hands each command of the channel to the engine, the stores or the recovery services and
/// turns every failure into a refused answer, so the UI always gets a line back.
/// </summary>
internal sealed class BackupServicePipeCommandDispatcher
{
    /// <summary>
    /// Number of entries asked from the history store for GetHistory; the cloud recovery path asks
    /// for int.MaxValue instead.
    /// </summary>
    private const int HistoryCount = 100;

    private readonly IBackupServiceStatusStore statusStore;
    private readonly IBackupRunHistoryStore historyStore;
    private readonly IBackupRunOrchestrator orchestrator;
    private readonly IBackupDownloadService downloadService;
    private readonly IBackupConfigurationStore configurationStore;
    private readonly IBackupJobScheduler scheduler;
    private readonly CloudRecoveryCoordinator cloudRecovery;
    private readonly IWindowsDefenderExclusionCoordinator defenderCoordinator;
    /// <summary>
    /// Used only for its ApplicationStopping token, which is handed to the scheduler in place of
    /// the request's token.
    /// </summary>
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<BackupServicePipeCommandDispatcher> logger;

    public BackupServicePipeCommandDispatcher(
        IBackupServiceStatusStore statusStore,
        IBackupRunHistoryStore historyStore,
        IBackupRunOrchestrator orchestrator,
        IBackupDownloadService downloadService,
        IBackupConfigurationStore configurationStore,
        IBackupJobScheduler scheduler,
        CloudRecoveryCoordinator cloudRecovery,
        IWindowsDefenderExclusionCoordinator defenderCoordinator,
        IHostApplicationLifetime lifetime,
        ILogger<BackupServicePipeCommandDispatcher> logger)
    {
        this.statusStore = statusStore;
        this.historyStore = historyStore;
        this.orchestrator = orchestrator;
        this.downloadService = downloadService;
        this.configurationStore = configurationStore;
        this.scheduler = scheduler;
        this.cloudRecovery = cloudRecovery;
        this.defenderCoordinator = defenderCoordinator;
        this.lifetime = lifetime;
        this.logger = logger;
    }

    /// <summary>
    /// The `when` guards on the switch cases mean a payload-less RunNow, CancelRun, RequestDownload
    /// or SetConfiguration skips to default. For example, a request with Command RunNow and a null
    /// RunNow payload gets Rejected with "RunNow" in its message and never reaches the
    /// orchestrator.
    /// </summary>
    public async Task<BackupServicePipeResponse> DispatchAsync(BackupServicePipeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            switch (request.Command)
            {
                case BackupServicePipeCommand.GetStatus:
                    // Status is read synchronously from the store's Current value, so this branch
                    // neither awaits nor observes the token.
                    return new BackupServicePipeResponse(Accepted("Servis durumu."), ServiceStatus: this.statusStore.Current);

                case BackupServicePipeCommand.GetHistory:
                    var history = await this.historyStore.GetRecentAsync(HistoryCount, cancellationToken).ConfigureAwait(false);
                    return new BackupServicePipeResponse(Accepted("Yedekleme geçmişi."), History: history);

                case BackupServicePipeCommand.RunNow when request.RunNow is not null:
                    return new BackupServicePipeResponse(await this.orchestrator.RunNowAsync(request.RunNow, cancellationToken).ConfigureAwait(false));

                case BackupServicePipeCommand.CancelRun when request.Cancel is not null:
                    return new BackupServicePipeResponse(await this.orchestrator.CancelAsync(request.Cancel, cancellationToken).ConfigureAwait(false));

                case BackupServicePipeCommand.RequestDownload when request.Download is not null:
                    return new BackupServicePipeResponse(await this.downloadService.DownloadAsync(request.Download, cancellationToken).ConfigureAwait(false));

                case BackupServicePipeCommand.GetConfiguration:
                    var configuration = await this.configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
                    return new BackupServicePipeResponse(Accepted("Ayarlar okundu."), Configuration: configuration);

                case BackupServicePipeCommand.SetConfiguration when request.Configuration is not null:
                    await this.configurationStore.SaveAsync(request.Configuration, cancellationToken).ConfigureAwait(false);
                    // A resolved gate means scheduling is already under way, so the saved jobs
                    // must be rescheduled here. An unresolved gate is closed by declining
                    // recovery, with nothing applied.
                    if (this.cloudRecovery.IsResolved)
                    {
                        await this.RescheduleJobsAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Settings made on this machine leave nothing to recover; the Worker then schedules them.
                        await this.cloudRecovery.ApplyAsync(false, false, cancellationToken).ConfigureAwait(false);
                    }

                    return new BackupServicePipeResponse(Accepted("Ayarlar kaydedildi."));

                case BackupServicePipeCommand.GetCloudRecoveryOffer:
                    var offer = await this.cloudRecovery.GetOfferAsync(request.ForceCloudRecoveryCheck, cancellationToken).ConfigureAwait(false);
                    return new BackupServicePipeResponse(Accepted("Bulut kurtarma teklifi."), CloudRecoveryOffer: offer);

                case BackupServicePipeCommand.ApplyCloudRecovery:
                    // A missing payload counts as declining both parts; ApplyAsync still resolves
                    // the gate for it.
                    var apply = request.ApplyCloudRecovery ?? new BackupServiceApplyCloudRecoveryCommand(false, false);
                    // Read before ApplyAsync because ApplyAsync resolves the gate in its finally
                    // block. Read afterwards, it would always be true, and jobs would also be
                    // rescheduled here in the case where the gate only opens now.
                    var schedulingStarted = this.cloudRecovery.IsResolved;
                    var applied = await this.cloudRecovery.ApplyAsync(apply.ApplySettings, apply.ApplyHistory, cancellationToken).ConfigureAwait(false);
                    // Before the gate opened, the Worker schedules the restored jobs itself.
                    if (applied.Accepted && apply.ApplySettings && schedulingStarted)
                    {
                        await this.RescheduleJobsAsync(cancellationToken).ConfigureAwait(false);
                    }

                    return new BackupServicePipeResponse(applied);

                case BackupServicePipeCommand.EnsureDefenderExclusions:
                    // A missing payload passes null as the download root directory.
                    await this.defenderCoordinator.EnsureExclusionsAsync(request.EnsureDefenderExclusions?.DownloadRootDirectory, cancellationToken).ConfigureAwait(false);
                    // The message depends only on the operating system, not on what the
                    // coordinator did.
                    return new BackupServicePipeResponse(Accepted(OperatingSystem.IsWindows()
                        ? "Windows Defender istisnaları güncellendi."
                        : "Bu sistemde Windows Defender yok; istisna gerekmiyor."));

                // Reached by an unknown command value as well as by the guarded commands sent
                // without their payload.
                default:
                    return new BackupServicePipeResponse(new BackupServiceCommandResult(
                        false,
                        $"Komut eksik ya da tanınmıyor: {request.Command}",
                        ResultCode: BackupServiceCommandStatus.Rejected));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets OperationCanceledException escape only when this request's token is
            // cancelled. A cancellation from any other source is logged and answered as Failed
            // like any other error.
            this.logger.LogError(exception, "Servis komutu {Command} başarısız oldu.", request.Command);
            return new BackupServicePipeResponse(new BackupServiceCommandResult(false, exception.Message, ResultCode: BackupServiceCommandStatus.Failed));
        }
    }

    /// <summary>
    /// Shared shape for every successful informational answer: accepted flag true and status
    /// Accepted.
    /// </summary>
    private static BackupServiceCommandResult Accepted(string message)
        => new(true, message, ResultCode: BackupServiceCommandStatus.Accepted);

    /// <summary>Saved settings take effect at once: every job's schedule is replaced (disabled and manual jobs are dropped by the scheduler).</summary>
    private async Task RescheduleJobsAsync(CancellationToken cancellationToken)
    {
        // Reloads from the store instead of using the request payload, so the schedules match what
        // was persisted, including settings just restored from the cloud.
        var configuration = await this.configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Format and time zone errors are caught per job, so one bad schedule does not stop the
        // rest. Any other exception ends the loop and reaches DispatchAsync's catch after the
        // settings were already saved.
        foreach (var job in configuration.Jobs)
        {
            try
            {
                // Schedules live as long as the service, not as long as this request.
                await this.scheduler.ScheduleAsync(job, runMissedScheduleOnServiceStart: false, this.lifetime.ApplicationStopping).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is FormatException or TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                this.logger.LogError(exception, "Backup job schedule failed: {JobId} {JobName}", job.Id, job.Name);
            }
        }
    }
}
