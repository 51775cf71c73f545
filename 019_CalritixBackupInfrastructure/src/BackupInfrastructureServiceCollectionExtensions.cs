/*
 * Builds the dependency-injection graph for the backup infrastructure. It runs the caller's
 * configure delegate on a fresh options object, takes the state-file paths from that object, and
 * registers the configuration, state, storage, scheduling, restore and notification services as
 * singletons. Nearly all registrations go through TryAdd, so anything the host registered earlier
 * is kept. Stores that serve more than one interface are registered once as concrete types, and
 * each interface forwards to that one instance. Completion notifiers are added as a group of
 * three, and the database and storage provider registrations are added last.
 */
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Explorer;
using Calritix.Backup.Application.Notifications;
using Calritix.Backup.Application.Restore;
using Calritix.Backup.Application.Scheduling;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Application.History;
using Calritix.Backup.Application.Provisioning;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Infrastructure.Backup;
using Calritix.Backup.Infrastructure.Configuration;
using Calritix.Backup.Infrastructure.Databases;
using Calritix.Backup.Infrastructure.Explorer;
using Calritix.Backup.Infrastructure.Notifications;
using Calritix.Backup.Infrastructure.Restore;
using Calritix.Backup.Infrastructure.Scheduling;
using Calritix.Backup.Infrastructure.Storage;
using Calritix.Backup.MessageGateways;
using Calritix.Platform.Common.Email;
using Calritix.Backup.Infrastructure.History;
using Calritix.Backup.Infrastructure.Platform;
using Calritix.Backup.Infrastructure.Provisioning;
using Calritix.Backup.Infrastructure.ServiceControl;
using Calritix.Platform.ActivationClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calritix.Backup.Infrastructure;

public static class BackupInfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Registers the backup stores and services. Each registration is a TryAdd, so a host may put
    /// its own implementation first; a later plain Add (as the UI does for the configuration
    /// store) wins on resolution.
    /// </summary>
    public static IServiceCollection AddCalritixBackupInfrastructure(this IServiceCollection services, Action<BackupInfrastructureOptions>? configure = null)
    {
        // The delegate runs before any registration, so the data root captured below already
        // reflects the host's settings.
        var options = new BackupInfrastructureOptions();
        configure?.Invoke(options);
        // The root is read once, now, while the configuration file paths in the factory below are
        // read from the options object only when the store is first resolved.
        var root = options.DataRoot;
        // Each state file sits directly under the data root; for example, At("history.jsonl")
        // becomes the root folder joined with history.jsonl.
        string At(string fileName) => Path.Combine(root, fileName);

        // If the host already registered its own options instance, that one is what other services
        // resolve. The paths used in this method still come from the local object.
        services.TryAddSingleton(options);
        // The concrete store is the single instance; the interface registration below forwards to
        // it, so both share one file path and one internal lock.
        services.TryAddSingleton(_ => new BackupConfigurationFileStore(options.ConfigurationFilePath, options.SecretKeyDirectory));
        services.TryAddSingleton<IBackupConfigurationStore>(provider => provider.GetRequiredService<BackupConfigurationFileStore>());
        services.TryAddSingleton<IBackupConfigurationQueryService, BackupConfigurationQueryService>();
        services.TryAddSingleton<IBackupConfigurationCommandService, BackupConfigurationCommandService>();

        // Each state store gets its own file under the data root, and each factory runs only on
        // first resolution.
        services.TryAddSingleton<IBackupServiceStatusStore>(_ => new BackupServiceStatusFileStore(At("service-status.json")));
        services.TryAddSingleton<IBackupRunHistoryStore>(_ => new BackupRunHistoryFileStore(At("history.jsonl")));
        services.TryAddSingleton<IResumableRunStateStore>(_ => new ResumableRunStateFileStore(At("resumable-runs.json")));
        services.TryAddSingleton<IDatabaseCoverageWarningStore>(_ => new DatabaseCoverageWarningFileStore(At("database-coverage.json")));

        services.TryAddSingleton<IMaintenanceModeStateStore>(_ => new MaintenanceModeStateFileStore(At("maintenance-mode.json")));
        services.TryAddSingleton<IStorageMigrationStateStore>(_ => new StorageMigrationStateFileStore(At("storage-migration.json")));
        services.TryAddSingleton<IPlatformMaintenanceStateStore>(_ => new PlatformMaintenanceStateFileStore(At("platform-maintenance.json")));
        services.TryAddSingleton<ISubscriptionAccessStateStore>(_ => new SubscriptionAccessStateFileStore(At("subscription-access.json")));
        services.TryAddSingleton<IStorageUsageStateStore>(_ => new StorageUsageStateFileStore(At("storage-usage.json")));
        services.TryAddSingleton<IServiceActivationInfoStore>(_ => new ServiceActivationInfoFileStore(At("service-activation-info.json")));

        services.TryAddSingleton<IProvisioningSettingsReader, ProvisioningSettingsReader>();

        // Registers the system clock as the TimeProvider singleton unless the host supplied one,
        // for example a fake clock in tests.
        services.TryAddSingleton(TimeProvider.System);
        // TryAddEnumerable adds the local provider to the IStorageProvider collection unless that
        // exact implementation is already present, so other providers can sit beside it in the
        // same collection.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IStorageProvider, LocalFileSystemStorageProvider>());
        services.TryAddSingleton<IStorageProviderResolver, StorageProviderResolver>();
        services.TryAddSingleton<IStorageProviderCapabilityRegistry, StorageProviderCapabilityRegistry>();
        services.TryAddSingleton(_ => new FileBackupChainStateStore(At("file-chains.json")));
        services.TryAddSingleton<BackupRetentionService>();
        // Retention hold purging is served by the same BackupRetentionService singleton registered
        // just above, not by a second copy.
        services.TryAddSingleton<IBackupRetentionHoldPurger>(provider => provider.GetRequiredService<BackupRetentionService>());
        services.TryAddSingleton<IBackupRunOrchestrator, BackupRunOrchestrator>();
        services.TryAddSingleton<IBackupJobScheduler, CronBackupJobScheduler>();
        services.TryAddSingleton<IBackupDownloadService, BackupDownloadService>();
        services.TryAddSingleton<IBackupExplorerService, BackupExplorerService>();
        services.TryAddSingleton<IBackupRestorePlanner, BackupRestorePlanner>();
        services.TryAddSingleton<IDownloadedFileRansomwareScanner, DownloadedFileRansomwareScanner>();

        services.TryAddSingleton<IEmailSender, ProvisioningSmtpEmailSender>();
        services.TryAddSingleton<LoggingMessageGateway>();
        // The SMS and WhatsApp gateways both resolve to the one LoggingMessageGateway instance.
        services.TryAddSingleton<ISmsGateway>(provider => provider.GetRequiredService<LoggingMessageGateway>());
        services.TryAddSingleton<IWhatsAppGateway>(provider => provider.GetRequiredService<LoggingMessageGateway>());
        services.TryAddSingleton<EmailBackupNotificationService>();
        services.TryAddSingleton<SmsBackupNotificationService>();
        services.TryAddSingleton<WhatsAppBackupNotificationService>();
        // A plain TryAdd would keep only the first of the three notifiers, so the check is done by
        // hand. If the host registered any notifier at all, none of the three defaults is added.
        if (!services.Any(descriptor => descriptor.ServiceType == typeof(IBackupCompletionNotifier)))
        {
            // Resolving the notifier collection yields email, SMS and WhatsApp in this order, each
            // forwarding to its concrete singleton from above.
            services.AddSingleton<IBackupCompletionNotifier>(provider => provider.GetRequiredService<EmailBackupNotificationService>());
            services.AddSingleton<IBackupCompletionNotifier>(provider => provider.GetRequiredService<SmsBackupNotificationService>());
            services.AddSingleton<IBackupCompletionNotifier>(provider => provider.GetRequiredService<WhatsAppBackupNotificationService>());
        }

        services.TryAddSingleton<IBackupNotificationService, BackupNotificationService>();
        services.TryAddSingleton<ICrashNotificationService, CrashNotificationService>();
        // This runs after everything above, and the collection is returned so the call can be
        // chained.
        services.AddBackupDatabaseAndStorageProviders();
        return services;
    }
}
