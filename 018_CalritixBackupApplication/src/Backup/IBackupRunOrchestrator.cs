using Calritix.Backup.Application.ServiceControl;

namespace Calritix.Backup.Application.Backup;

/// <summary>Starts, tracks and cancels backup runs; the service commands and the scheduler go through it.</summary>
public interface IBackupRunOrchestrator
{
    /// <summary>Starts the job (found by id or name) in the background and answers at once with the run id.</summary>
    Task<BackupServiceCommandResult> RunNowAsync(BackupServiceRunNowCommand command, CancellationToken cancellationToken = default);

    /// <summary>Runs the job to its end; null when the run was refused (job missing, disabled, busy or blocked).</summary>
    Task<BackupRunResult?> RunScheduledAsync(string jobId, CancellationToken cancellationToken = default);

    Task<BackupServiceCommandResult> CancelAsync(BackupServiceCancelCommand command, CancellationToken cancellationToken = default);

    /// <summary>Waits for a started run; null when no run with that id is known.</summary>
    Task<BackupRunResult?> WaitForRunAsync(string runId, CancellationToken cancellationToken = default);
}

/// <summary>Fetches a stored artefact to a local file for the UI (RequestDownload).</summary>
public interface IBackupDownloadService
{
    Task<BackupServiceCommandResult> DownloadAsync(BackupServiceDownloadCommand command, CancellationToken cancellationToken = default);
}
