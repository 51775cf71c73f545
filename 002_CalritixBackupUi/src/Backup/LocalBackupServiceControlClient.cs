using Calritix.Backup.Application.History;
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Infrastructure;
using Calritix.Backup.Infrastructure.Configuration;
using Calritix.Backup.Infrastructure.ServiceControl;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.History;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// Fallback used when the service's command channel does not answer: reads the status, history and
/// settings files the service writes. Commands that only the running service can carry out are
/// answered with <see cref="BackupServiceCommandStatus.ServiceUnreachable"/>, and settings are not
/// saved. Reads the settings file through <see cref="BackupConfigurationFileStore"/> directly,
/// never through the UI's service-backed configuration store.
/// </summary>
public sealed class LocalBackupServiceControlClient : IBackupServiceControlClient
{
    /// <summary>The service touches its status every 30 s; a status older than this counts as a crashed service.</summary>
    private static readonly TimeSpan StaleStatusAge = TimeSpan.FromMinutes(2);

    private const string ServiceUnreachableMessage =
        "Yedekleme servisine ulaşılamadı. Servis kartından servisi başlatıp tekrar deneyin.";

    private readonly BackupInfrastructureOptions options;
    private readonly BackupConfigurationFileStore configurationFileStore;
    private readonly IBackupRunHistoryStore historyStore;
    private readonly ILogger<LocalBackupServiceControlClient> logger;

    public LocalBackupServiceControlClient(
        BackupInfrastructureOptions options,
        BackupConfigurationFileStore configurationFileStore,
        IBackupRunHistoryStore historyStore,
        ILogger<LocalBackupServiceControlClient> logger)
    {
        this.options = options;
        this.configurationFileStore = configurationFileStore;
        this.historyStore = historyStore;
        this.logger = logger;
    }

    public string? LastConnectionFailureDetail => null;

    public Task<BackupServiceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var statusFilePath = Path.Combine(options.DataRoot, "service-status.json");
        if (!File.Exists(statusFilePath))
        {
            return Task.FromResult(new BackupServiceStatus(
                BackupServiceState.Unknown,
                null,
                DateTimeOffset.UtcNow,
                "Servis durum dosyası bulunamadı; servis henüz hiç çalışmamış olabilir."));
        }

        // A new store reads the file afresh; the registered one keeps its first reading.
        var status = new BackupServiceStatusFileStore(statusFilePath).Current;
        var isAliveState = status.State is BackupServiceState.Starting or BackupServiceState.Idle or BackupServiceState.Ready or BackupServiceState.Running;
        if (isAliveState && DateTimeOffset.UtcNow - status.UpdatedAt > StaleStatusAge)
        {
            status = status with
            {
                State = BackupServiceState.Crashed,
                Message = $"Servis {status.UpdatedAt.LocalDateTime:g} tarihinden beri durumunu güncellemedi; servis yanıt vermiyor olabilir."
            };
        }

        return Task.FromResult(status);
    }

    public async Task<IReadOnlyCollection<BackupRunHistoryItem>> GetRecentHistoryAsync(int count, CancellationToken cancellationToken = default)
        => await historyStore.GetRecentAsync(count, cancellationToken).ConfigureAwait(false);

    public Task<BackupServiceCommandResult> RunNowAsync(BackupServiceRunNowCommand command, CancellationToken cancellationToken = default)
        => Task.FromResult(Unreachable());

    public Task<BackupServiceCommandResult> CancelAsync(BackupServiceCancelCommand command, CancellationToken cancellationToken = default)
        => Task.FromResult(Unreachable());

    public Task<BackupServiceCommandResult> DownloadAsync(BackupServiceDownloadCommand command, CancellationToken cancellationToken = default)
        => Task.FromResult(Unreachable());

    public Task<BackupServiceCommandResult> EnsureDefenderExclusionsAsync(EnsureDefenderExclusionsCommand command, CancellationToken cancellationToken = default)
        => Task.FromResult(Unreachable());

    public Task<BackupServiceCommandResult> ApplyCloudRecoveryAsync(bool applySettings, bool applyHistory, CancellationToken cancellationToken = default)
        => Task.FromResult(Unreachable());

    /// <summary>Only the service can look into the platform storage, so there is no offer without it.</summary>
    public Task<CloudRecoveryOffer?> GetCloudRecoveryOfferAsync(bool forceCheck = false, CancellationToken cancellationToken = default)
        => Task.FromResult<CloudRecoveryOffer?>(null);

    /// <summary>Null when the settings file cannot be read or decrypted with this user's keys.</summary>
    public async Task<BackupConfiguration?> GetConfigurationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await configurationFileStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Yedekleme ayarları yerel dosyadan okunamadı ({Path}).", configurationFileStore.FilePath);
            return null;
        }
    }

    /// <summary>
    /// Settings are saved only through the running service: the file is sealed with the service
    /// account's key, so a copy written here would leave the service unable to read its settings.
    /// </summary>
    public Task<bool> SetConfigurationAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default)
    {
        logger.LogWarning("Yedekleme servisine ulaşılamadığı için ayarlar kaydedilmedi ({Path}).", configurationFileStore.FilePath);
        return Task.FromResult(false);
    }

    private static BackupServiceCommandResult Unreachable()
        => new(false, ServiceUnreachableMessage, ResultCode: BackupServiceCommandStatus.ServiceUnreachable);
}
