using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared.History;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// JobId may be null. The status monitor always passes a non-null JobName, substituting "Yedekleme"
/// when the run has none.
/// </summary>
public sealed class BackupRunStartedEventArgs(string? jobId, string jobName) : EventArgs
{
    public string? JobId { get; } = jobId;

    public string JobName { get; } = jobName;
}

public sealed class BackupRunCompletedEventArgs(BackupRunResult result) : EventArgs
{
    public BackupRunResult Result { get; } = result;
}

public sealed class BackupRunObservedEventArgs(BackupRunHistoryItem item) : EventArgs
{
    public BackupRunHistoryItem Item { get; } = item;
}

public sealed class BackupServiceStatusChangedEventArgs(BackupServiceStatus status) : EventArgs
{
    public BackupServiceStatus Status { get; } = status;
}

/// <summary>
/// Hands what the monitors see in the service's status and history to the tray, dashboard and job
/// list. Events are raised on the monitors' background threads.
/// </summary>
public sealed class BackupRunNotificationCenter
{
    /// <summary>
    /// Handlers run synchronously on the publishing monitor's thread, so UI code must marshal to
    /// its own thread before touching controls.
    /// </summary>
    public event EventHandler<BackupRunStartedEventArgs>? RunStarted;

    public event EventHandler<BackupRunCompletedEventArgs>? RunCompleted;

    public event EventHandler<BackupRunObservedEventArgs>? RunObserved;

    public event EventHandler<BackupServiceStatusChangedEventArgs>? ServiceStatusChanged;

    /// <summary>
    /// An exception from a handler propagates into the publishing monitor's try block and is logged
    /// there as a failed read.
    /// </summary>
    public void PublishRunStarted(string? jobId, string jobName) => RunStarted?.Invoke(this, new BackupRunStartedEventArgs(jobId, jobName));

    public void PublishRunCompleted(BackupRunResult result) => RunCompleted?.Invoke(this, new BackupRunCompletedEventArgs(result));

    public void PublishRunObserved(BackupRunHistoryItem item) => RunObserved?.Invoke(this, new BackupRunObservedEventArgs(item));

    public void PublishServiceStatusChanged(BackupServiceStatus status) => ServiceStatusChanged?.Invoke(this, new BackupServiceStatusChangedEventArgs(status));
}
