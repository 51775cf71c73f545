/*
 * Schedules one backup job; the flag decides whether a missed schedule runs when the service
 * starts.
 */
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Application.Scheduling;

public interface IBackupJobScheduler
{
    Task ScheduleAsync(BackupJobOptions job, bool runMissedScheduleOnServiceStart, CancellationToken cancellationToken = default);
}
