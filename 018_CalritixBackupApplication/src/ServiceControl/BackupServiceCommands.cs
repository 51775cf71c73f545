/*
 * Defines the command protocol between the UI and the backup service. A client sends one
 * BackupServicePipeRequest, whose Command selects which optional payload applies. It gets back a
 * BackupServicePipeResponse, whose CommandResult is required while the other fields are filled by
 * command. The endpoint class gives the pipe name and a Unix socket path, which an environment
 * variable can override. IBackupServiceControlClient offers each command as a typed call.
 */
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.History;
using Calritix.Platform.Common.Paths;

namespace Calritix.Backup.Application.ServiceControl;

public enum BackupServiceCommandStatus
{
    Accepted,
    Rejected,
    Failed,
    Cancelled,
    PasswordRequired,
    ServiceUnreachable
}

public sealed record BackupServiceCommandResult(
    bool Accepted,
    string Message,
    string? RunId = null,
    BackupServiceCommandStatus? ResultCode = null,
    string? ResultFilePath = null)
{
    /// <summary>
    /// An explicit ResultCode wins; otherwise Accepted maps to Accepted or Rejected. For example,
    /// Accepted false with ResultCode PasswordRequired reports PasswordRequired.
    /// </summary>
    public BackupServiceCommandStatus Status => ResultCode ?? (Accepted ? BackupServiceCommandStatus.Accepted : BackupServiceCommandStatus.Rejected);
}

/// <summary>JobName carries the job's id or its name; the service accepts either.</summary>
public sealed record BackupServiceRunNowCommand(string? JobName, string RequestedBy, bool DryRun = false, bool Resume = false);

public sealed record BackupServiceCancelCommand(string RunId, string RequestedBy);

public sealed record BackupServiceDownloadCommand(
    string TargetId,
    string ObjectKey,
    string DestinationFilePath,
    bool Overwrite = false,
    string? RequestedBy = null,
    string? ExpectedSha256Checksum = null,
    bool ReuseDownloadedFile = false,
    bool KeepEncrypted = false,
    string? DecryptionPassword = null);

public sealed record EnsureDefenderExclusionsCommand(string DownloadRootDirectory);

public sealed record BackupServiceApplyCloudRecoveryCommand(bool ApplySettings, bool ApplyHistory);

/// <summary>
/// The request has a payload field for RunNow, CancelRun (Cancel), RequestDownload (Download),
/// SetConfiguration (Configuration), ApplyCloudRecovery and EnsureDefenderExclusions; the remaining
/// commands carry none, apart from ForceCloudRecoveryCheck.
/// </summary>
public enum BackupServicePipeCommand
{
    GetStatus,
    GetHistory,
    RunNow,
    CancelRun,
    RequestDownload,
    GetConfiguration,
    SetConfiguration,
    GetCloudRecoveryOffer,
    ApplyCloudRecovery,
    EnsureDefenderExclusions
}

public sealed record BackupServicePipeRequest(
    BackupServicePipeCommand Command,
    BackupServiceRunNowCommand? RunNow = null,
    BackupServiceCancelCommand? Cancel = null,
    BackupServiceDownloadCommand? Download = null,
    BackupConfiguration? Configuration = null,
    bool ForceCloudRecoveryCheck = false,
    BackupServiceApplyCloudRecoveryCommand? ApplyCloudRecovery = null,
    EnsureDefenderExclusionsCommand? EnsureDefenderExclusions = null);

public sealed record BackupServicePipeResponse(
    BackupServiceCommandResult CommandResult,
    BackupServiceStatus? ServiceStatus = null,
    BackupConfiguration? Configuration = null,
    CloudRecoveryOffer? CloudRecoveryOffer = null,
    IReadOnlyList<BackupRunHistoryItem>? History = null);

public static class BackupServicePipeEndpoint
{
    public const string PipeName = "Calritix.Backup.Service.Command";

    /// <summary>Environment variable that moves the Unix socket elsewhere (tests, custom installs).</summary>
    public const string UnixSocketPathVariable = "CALRITIX_BACKUP_SOCKET_PATH";

    /// <summary>
    /// A non-empty environment value wins; an unset or empty variable falls back to
    /// ipc/command.sock under the service's persistent Backup data root. The variable is read on
    /// each access, so a change affects later connections.
    /// </summary>
    public static string UnixSocketPath
        => Environment.GetEnvironmentVariable(UnixSocketPathVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(CalritixAppPaths.GetServicePersistentDataRoot("Backup"), "ipc", "command.sock");
}

public interface IBackupServiceControlClient
{
    string? LastConnectionFailureDetail { get; }

    Task<BackupServiceStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<BackupRunHistoryItem>> GetRecentHistoryAsync(int count, CancellationToken cancellationToken = default);

    Task<BackupServiceCommandResult> RunNowAsync(BackupServiceRunNowCommand command, CancellationToken cancellationToken = default);

    Task<BackupServiceCommandResult> CancelAsync(BackupServiceCancelCommand command, CancellationToken cancellationToken = default);

    Task<BackupServiceCommandResult> DownloadAsync(BackupServiceDownloadCommand command, CancellationToken cancellationToken = default);

    Task<BackupServiceCommandResult> EnsureDefenderExclusionsAsync(EnsureDefenderExclusionsCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result may be null, so callers must handle getting no configuration back.
    /// </summary>
    Task<BackupConfiguration?> GetConfigurationAsync(CancellationToken cancellationToken = default);

    Task<bool> SetConfigurationAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default);

    Task<CloudRecoveryOffer?> GetCloudRecoveryOfferAsync(bool forceCheck = false, CancellationToken cancellationToken = default);

    Task<BackupServiceCommandResult> ApplyCloudRecoveryAsync(bool applySettings, bool applyHistory, CancellationToken cancellationToken = default);
}
