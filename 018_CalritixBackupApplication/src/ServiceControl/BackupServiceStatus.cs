using Calritix.Backup.Application.Backup;
using Calritix.Backup.Shared.Backup;

namespace Calritix.Backup.Application.ServiceControl;

public enum BackupServiceState
{
    Unknown,
    Starting,
    Idle,
    Ready,
    Running,
    Stopping,
    Stopped,
    Error,
    Crashed
}

/// <summary>The run in progress; Items lists each source of the run with its own status.</summary>
public sealed record BackupRunSnapshot(
    string RunId,
    string? JobId,
    string? JobName,
    BackupRunPhase Phase,
    DateTimeOffset StartedAt,
    string Message,
    IReadOnlyList<BackupRunItemSnapshot>? Items = null);

public sealed record BackupRunItemSnapshot(string Name, BackupRunItemStatus Status, string? Message = null);

public sealed record BackupServiceStatus(
    BackupServiceState State,
    BackupRunSnapshot? CurrentRun,
    DateTimeOffset UpdatedAt,
    string Message);

/// <summary>The service's current state, kept in a file the UI reads as well.</summary>
public interface IBackupServiceStatusStore
{
    BackupServiceStatus Current { get; }

    void SetState(BackupServiceState state, string message);

    void SetCurrentRun(BackupRunSnapshot run);

    void ClearCurrentRun(BackupServiceState state, string message);

    /// <summary>Refreshes UpdatedAt only (service heartbeat).</summary>
    void Touch();
}
