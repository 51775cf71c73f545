/*
 * Implements the configuration store on top of the service control client and turns its null or
 * false results into InvalidOperationException with user-facing text. Configuration therefore
 * loads and saves only through that client's channel-then-fallback path.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// Yedekleme ayarlarını servis kontrol istemcisi (<see cref="IBackupServiceControlClient"/>) üzerinden okur/yazar.
/// Ayarlar alınamaz ya da kaydedilemezse <see cref="InvalidOperationException"/> fırlatılır.
/// </summary>
public sealed class ServiceBackedBackupConfigurationStore : IBackupConfigurationStore
{
    private const string ServiceUnavailableMessage =
        "Yedekleme servisine ulaşılamadı. Ayarlar yalnızca servis çalışırken okunup kaydedilebilir; " +
        "Servis kartından servisi başlatıp tekrar deneyin.";

    private readonly IServiceProvider serviceProvider;

    public ServiceBackedBackupConfigurationStore(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolved from the provider on every access rather than captured once, so each load or save
    /// uses whatever client is currently registered.
    /// </summary>
    private IBackupServiceControlClient ServiceControlClient =>
        serviceProvider.GetRequiredService<IBackupServiceControlClient>();

    public async Task<BackupConfiguration> LoadAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await ServiceControlClient.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        // Null comes back when neither the channel nor the local client produced a configuration,
        // including an accepted channel reply that carried none.
        return configuration ?? throw new InvalidOperationException(ServiceUnavailableMessage);
    }

    public async Task SaveAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Checked before any channel traffic.
        ArgumentNullException.ThrowIfNull(configuration);

        var saved = await ServiceControlClient.SetConfigurationAsync(configuration, cancellationToken).ConfigureAwait(false);
        // False means the service did not accept the save and the local client's save also
        // reported failure.
        if (!saved)
        {
            throw new InvalidOperationException(
                "Yapılandırma servise kaydedilemedi. Servisin çalıştığından emin olun; " +
                "sorun sürerse servis günlüğüne bakın.");
        }
    }
}
