using Calritix.Backup.Application.ServiceControl;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// Watches the service's run history and raises RunObserved once for every run recorded after the
/// UI started (oldest first); runs already in the history at start are not announced.
/// </summary>
public sealed class BackupRunHistoryMonitor : BackgroundService
{
    /// <summary>
    /// At 10 seconds and 20 entries, only runs still among the latest 20 at the next read can be
    /// announced.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    private const int WindowSize = 20;
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly BackupRunNotificationCenter notificationCenter;
    private readonly ILogger<BackupRunHistoryMonitor> logger;

    public BackupRunHistoryMonitor(
        IBackupServiceControlClient serviceControlClient,
        BackupRunNotificationCenter notificationCenter,
        ILogger<BackupRunHistoryMonitor> logger)
    {
        this.serviceControlClient = serviceControlClient;
        this.notificationCenter = notificationCenter;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stays null until the first successful read, so a read failure at start delays the
        // seeding rather than announcing the whole history.
        HashSet<string>? seenRunIds = null;
        using var timer = new PeriodicTimer(PollInterval);
        do
        {
            try
            {
                var history = await serviceControlClient.GetRecentHistoryAsync(WindowSize, stoppingToken).ConfigureAwait(false);
                if (seenRunIds is null)
                {
                    // The first read only seeds the known ids. `continue` in a do-while goes to
                    // the loop condition, so the next read waits for the timer tick.
                    seenRunIds = new HashSet<string>(history.Select(item => item.RunId), StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                // Entries are published in the reverse of the order the service returns them. Add
                // in the filter both tests and records an id, so each run id is raised once,
                // compared case-insensitively.
                foreach (var item in history.Reverse().Where(item => seenRunIds.Add(item.RunId)))
                {
                    notificationCenter.PublishRunObserved(item);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "Yedekleme geçmişi okunamadı.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
