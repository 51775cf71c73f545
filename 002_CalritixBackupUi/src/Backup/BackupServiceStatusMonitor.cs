using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.ServiceControl;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// Polls the service status every few seconds. A change of state, run or run phase raises
/// ServiceStatusChanged; a run that starts while the UI watches raises RunStarted, and the end of
/// a run this monitor saw raises RunCompleted with the run's history entry.
/// </summary>
public sealed class BackupServiceStatusMonitor : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly BackupRunNotificationCenter notificationCenter;
    private readonly ILogger<BackupServiceStatusMonitor> logger;

    public BackupServiceStatusMonitor(
        IBackupServiceControlClient serviceControlClient,
        BackupRunNotificationCenter notificationCenter,
        ILogger<BackupServiceStatusMonitor> logger)
    {
        this.serviceControlClient = serviceControlClient;
        this.notificationCenter = notificationCenter;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Null until the first successful read. The first status always raises
        // ServiceStatusChanged but never RunStarted, so a run already in progress when the UI
        // starts is not announced as started.
        BackupServiceStatus? previous = null;
        using var timer = new PeriodicTimer(PollInterval);
        do
        {
            try
            {
                var status = await serviceControlClient.GetStatusAsync(stoppingToken).ConfigureAwait(false);
                if (previous is null || HasChanged(previous, status))
                {
                    var previousRun = previous?.CurrentRun;
                    var currentRun = status.CurrentRun;
                    // A run counts as started when it differs by id from the previous run,
                    // including when there was no previous run.
                    if (previous is not null && currentRun is not null && !SameRun(previousRun, currentRun))
                    {
                        notificationCenter.PublishRunStarted(currentRun.JobId, currentRun.JobName ?? "Yedekleme");
                    }

                    // The previous run ended or was replaced. A replacement inside one poll raises
                    // both RunStarted and RunCompleted.
                    if (previousRun is not null && !SameRun(previousRun, currentRun))
                    {
                        // This is awaited before `previous` is updated. If the history read
                        // throws, the next tick repeats the whole transition, RunStarted included.
                        await PublishCompletedAsync(previousRun, stoppingToken).ConfigureAwait(false);
                    }

                    notificationCenter.PublishServiceStatusChanged(status);
                    // `previous` advances only when a change is published, so an unchanged status
                    // raises nothing.
                    previous = status;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "Servis durumu okunamadı.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private async Task PublishCompletedAsync(BackupRunSnapshot finishedRun, CancellationToken cancellationToken)
    {
        // If the finished run is not among the 20 newest entries, for example because it is not
        // yet recorded, no RunCompleted is raised.
        var history = await serviceControlClient.GetRecentHistoryAsync(20, cancellationToken).ConfigureAwait(false);
        var item = history.FirstOrDefault(entry => string.Equals(entry.RunId, finishedRun.RunId, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        // History entries carry no target details, so both lists are empty. A missing finish time
        // becomes the current UTC time.
        notificationCenter.PublishRunCompleted(new BackupRunResult(
            item.RunId,
            item.Status,
            item.StartedAt,
            item.FinishedAt ?? DateTimeOffset.UtcNow,
            [],
            [],
            item.Message));
    }

    /// <summary>
    /// Two nulls do not count as the same run; HasChanged relies on this.
    /// </summary>
    private static bool SameRun(BackupRunSnapshot? left, BackupRunSnapshot? right)
        => left is not null && right is not null && string.Equals(left.RunId, right.RunId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`. The run clause needs its null check because
    /// SameRun(null, null) is false, which would otherwise report a change on every idle poll.
    /// </summary>
    private static bool HasChanged(BackupServiceStatus previous, BackupServiceStatus current)
        => previous.State != current.State
           || previous.Message != current.Message
           || !SameRun(previous.CurrentRun, current.CurrentRun) && (previous.CurrentRun is not null || current.CurrentRun is not null)
           || previous.CurrentRun?.Phase != current.CurrentRun?.Phase
           || previous.CurrentRun?.Message != current.CurrentRun?.Message;
}
