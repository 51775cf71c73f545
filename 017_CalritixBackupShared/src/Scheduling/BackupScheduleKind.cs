namespace Calritix.Backup.Shared.Scheduling;

public enum BackupScheduleKind
{
    Manual,
    Cron
}

/// <summary>The job editor's simple schedule choices; each is written as a cron expression.</summary>
public enum FriendlyScheduleFrequency
{
    Manual,
    Daily,
    Weekly,
    Monthly,
    Custom
}
