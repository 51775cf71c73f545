/*
 * Plain settings classes for one backup job and for the defaults a job can fall back on. A job
 * refers to its database sources, file sources and storage targets by their Id strings. It also
 * carries schedule, concurrency and retention values. None of these classes has logic, so every
 * rule about the values lives in the code that reads them.
 */
using Calritix.Backup.Shared.Scheduling;

namespace Calritix.Backup.Shared.Configuration;

public sealed class BackupJobOptions
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public BackupScheduleKind ScheduleKind { get; set; }

    /// <summary>Quartz-style cron (seconds first); null for manual jobs.</summary>
    public string? CronExpression { get; set; }

    /// <summary>
    /// Taken from the local time zone of the process at the moment the object is constructed.
    /// </summary>
    public string TimeZoneId { get; set; } = TimeZoneInfo.Local.Id;

    public int MaxConcurrentRuns { get; set; } = 1;

    public int MaxParallelism { get; set; } = 4;

    public DateTimeOffset? EndDate { get; set; }

    public int RetentionDays { get; set; } = 30;

    public List<string> DatabaseSourceIds { get; set; } = new();

    public List<string> FileSystemSourceIds { get; set; } = new();

    public List<string> StorageTargetIds { get; set; } = new();

    /// <summary>Job-level override; null uses the configuration-wide settings.</summary>
    public RansomwareProtectionOptions? RansomwareProtection { get; set; }

    public FileBackupMode FileBackupMode { get; set; }

    /// <summary>
    /// Counted in runs, not days; the default is 7.
    /// </summary>
    public int FullBackupIntervalRuns { get; set; } = 7;
}

public enum FileBackupMode
{
    Full,
    Incremental
}

public sealed class BackupJobDefaultsOptions
{
    public int MaxConcurrentRuns { get; set; } = 1;

    public int MaxParallelism { get; set; } = 4;

    public int RetentionDays { get; set; } = 30;
}
