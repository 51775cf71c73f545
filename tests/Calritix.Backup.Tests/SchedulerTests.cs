using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Infrastructure.History;
using Calritix.Backup.Infrastructure.Scheduling;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.History;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Scheduling;

namespace Calritix.Backup.Tests;

public sealed class SchedulerTests
{
    // Istanbul is UTC+3 all year; "after" is 2026-01-05 (a Monday) 00:00 UTC = 03:00 local.
    [Theory]
    [InlineData("0 30 2 ? * *", "2026-01-05T23:30:00+00:00")]
    [InlineData("30 2 * * *", "2026-01-05T23:30:00+00:00")]
    public void Next_fire_time_follows_the_cron_in_the_job_time_zone(string cron, string expected)
    {
        var job = new BackupJobOptions { ScheduleKind = BackupScheduleKind.Cron, CronExpression = cron, TimeZoneId = "Europe/Istanbul" };

        Assert.Equal(DateTimeOffset.Parse(expected), CronBackupJobScheduler.GetNextOccurrence(job, DateTimeOffset.Parse("2026-01-05T00:00:00Z")));
    }

    [Fact]
    public void No_fire_time_after_the_end_date_and_bad_expressions_are_refused()
    {
        var job = new BackupJobOptions { CronExpression = "0 30 2 ? * *", TimeZoneId = "Europe/Istanbul", EndDate = DateTimeOffset.Parse("2026-01-05T12:00:00Z") };

        // The end date of 12:00 UTC on the 5th comes before the next fire at 23:30 UTC, so there
        // is none.
        Assert.Null(CronBackupJobScheduler.GetNextOccurrence(job, DateTimeOffset.Parse("2026-01-05T00:00:00Z")));
        // Two fields are too few to form an expression.
        Assert.ThrowsAny<FormatException>(() => CronBackupJobScheduler.Parse("0 30"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_fire_time_missed_while_stopped_is_run_at_start_only_when_asked(bool runMissed)
    {
        using var temp = new TempDirectory();
        var history = new BackupRunHistoryFileStore(temp.Combine("history.jsonl"));
        // The last run was two days ago, so the daily 03:00 UTC fire has been missed at least
        // once.
        var lastRun = DateTimeOffset.UtcNow.AddDays(-2);
        await history.AppendAsync(new BackupRunHistoryItem("old", BackupRunStatus.Succeeded, lastRun, lastRun, "ok", JobId: "job-1"));
        var orchestrator = new RecordingOrchestrator();
        using var scheduler = new CronBackupJobScheduler(orchestrator, history);
        using var stop = new CancellationTokenSource();

        await scheduler.ScheduleAsync(new BackupJobOptions { Id = "job-1", ScheduleKind = BackupScheduleKind.Cron, CronExpression = "0 0 3 ? * *", TimeZoneId = "UTC" }, runMissed, stop.Token);
        // Two seconds is the window for the catch-up run to start.
        var fired = await Task.WhenAny(orchestrator.Fired.Task, Task.Delay(TimeSpan.FromSeconds(2))) == orchestrator.Fired.Task;
        stop.Cancel();

        Assert.Equal(runMissed, fired);
    }

    private sealed class RecordingOrchestrator : IBackupRunOrchestrator
    {
        /// <summary>
        /// Continuations run asynchronously so the scheduler's thread does not run the test's code
        /// inline. TrySetResult tolerates a second fire.
        /// </summary>
        public TaskCompletionSource<string> Fired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<BackupRunResult?> RunScheduledAsync(string jobId, CancellationToken cancellationToken = default)
        {
            Fired.TrySetResult(jobId);
            return Task.FromResult<BackupRunResult?>(null);
        }

        /// <summary>
        /// Only RunScheduledAsync is expected here, and the other members throw if called.
        /// </summary>
        public Task<BackupServiceCommandResult> RunNowAsync(BackupServiceRunNowCommand command, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<BackupServiceCommandResult> CancelAsync(BackupServiceCancelCommand command, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<BackupRunResult?> WaitForRunAsync(string runId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
