/*
 * Declares the notification contracts: one reports database list changes on a source, one reports
 * application crashes, and one is the per-channel notifier that each finished run is reported
 * through.
 */
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Application.Notifications;

public interface IBackupNotificationService
{
    /// <summary>
    /// New, missing and affected-job names come in together, so one call can report both kinds of
    /// change for a source.
    /// </summary>
    Task NotifyDatabaseListChangedAsync(
        BackupConfiguration configuration,
        string sourceName,
        IReadOnlyList<string> newDatabaseNames,
        IReadOnlyList<string> missingDatabaseNames,
        IReadOnlyList<string> affectedJobNames,
        CancellationToken cancellationToken = default);
}

public interface ICrashNotificationService
{
    Task NotifyCrashAsync(string applicationName, Exception exception, CancellationToken cancellationToken = default);
}

/// <summary>A channel (e-mail, SMS, WhatsApp) that reports each finished run as its settings ask.</summary>
public interface IBackupCompletionNotifier
{
    Task NotifyBackupCompletedAsync(BackupConfiguration configuration, Backup.BackupRunResult result, CancellationToken cancellationToken = default);
}
