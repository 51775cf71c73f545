using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Infrastructure.Persistence;

namespace Calritix.Backup.Infrastructure.ServiceControl;

/// <summary>
/// Keeps the status in memory and mirrors every change to service-status.json, which the UI reads
/// and which tells the next start about a run left unfinished.
/// </summary>
public sealed class BackupServiceStatusFileStore : IBackupServiceStatusStore
{
    private readonly string filePath;
    private readonly object sync = new();
    private BackupServiceStatus current;

    public BackupServiceStatusFileStore(string filePath)
    {
        this.filePath = filePath;
        // A missing or unreadable file starts the store in the Unknown state.
        current = JsonFile.TryRead<BackupServiceStatus>(filePath)
            ?? new BackupServiceStatus(BackupServiceState.Unknown, null, DateTimeOffset.UtcNow, string.Empty);
    }

    public BackupServiceStatus Current
    {
        get
        {
            lock (sync)
            {
                return current;
            }
        }
    }

    public void SetState(BackupServiceState state, string message)
        => Update(status => status with { State = state, Message = message });

    public void SetCurrentRun(BackupRunSnapshot run)
    {
        ArgumentNullException.ThrowIfNull(run);
        Update(status => status with { State = BackupServiceState.Running, CurrentRun = run, Message = run.Message });
    }

    public void ClearCurrentRun(BackupServiceState state, string message)
        => Update(status => status with { State = state, CurrentRun = null, Message = message });

    /// <summary>
    /// Changes nothing except UpdatedAt, and still rewrites the file.
    /// </summary>
    public void Touch() => Update(status => status);

    private void Update(Func<BackupServiceStatus, BackupServiceStatus> change)
    {
        lock (sync)
        {
            // UpdatedAt is stamped after the change, so no change function decides it.
            current = change(current) with { UpdatedAt = DateTimeOffset.UtcNow };
            // Writing inside the lock keeps the file in the same order as the in-memory state. The
            // result of TryWrite is not checked.
            JsonFile.TryWrite(filePath, current);
        }
    }
}
