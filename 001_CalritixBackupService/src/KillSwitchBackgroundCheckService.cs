using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Provisioning;
using Calritix.Backup.Application.Recovery;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Service;

public sealed partial class KillSwitchBackgroundCheckService : BackgroundService
{
    /// <summary>
    /// One hour between checks. The first check does not wait for this interval; it runs as soon as
    /// the service starts.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    /// <summary>How often an install that is not activated yet looks for its activation.</summary>
    private static readonly TimeSpan ActivationPollInterval = TimeSpan.FromSeconds(5);

    private readonly IServiceActivationInfoStore serviceActivationInfoStore;
    private readonly IProvisioningSettingsReader provisioningSettingsReader;
    private readonly KillSwitchEnforcer killSwitchEnforcer;
    private readonly IActivationRuntimeStateStore runtimeStateStore;
    private readonly IMachineFingerprintProvider fingerprintProvider;
    private readonly IMaintenanceModeStateStore maintenanceModeStateStore;
    private readonly IStorageMigrationStateStore storageMigrationStateStore;
    private readonly IPlatformMaintenanceStateStore platformMaintenanceStateStore;
    private readonly ISubscriptionAccessStateStore subscriptionAccessStateStore;
    private readonly IPlatformStorageTargetReconciler storageTargetReconciler;
    private readonly ICloudRecoveryGate cloudRecoveryGate;
    private readonly IPlatformStorageUsageClient storageUsageClient;
    private readonly IStorageUsageStateStore storageUsageStateStore;
    private readonly ILogger<KillSwitchBackgroundCheckService> logger;
    private bool activationMissingReported;

    public KillSwitchBackgroundCheckService(
        IServiceActivationInfoStore serviceActivationInfoStore,
        IProvisioningSettingsReader provisioningSettingsReader,
        KillSwitchEnforcer killSwitchEnforcer,
        IActivationRuntimeStateStore runtimeStateStore,
        IMachineFingerprintProvider fingerprintProvider,
        IMaintenanceModeStateStore maintenanceModeStateStore,
        IStorageMigrationStateStore storageMigrationStateStore,
        IPlatformMaintenanceStateStore platformMaintenanceStateStore,
        ISubscriptionAccessStateStore subscriptionAccessStateStore,
        IPlatformStorageTargetReconciler storageTargetReconciler,
        ICloudRecoveryGate cloudRecoveryGate,
        IPlatformStorageUsageClient storageUsageClient,
        IStorageUsageStateStore storageUsageStateStore,
        ILogger<KillSwitchBackgroundCheckService> logger)
    {
        this.serviceActivationInfoStore = serviceActivationInfoStore;
        this.provisioningSettingsReader = provisioningSettingsReader;
        this.killSwitchEnforcer = killSwitchEnforcer;
        this.runtimeStateStore = runtimeStateStore;
        this.fingerprintProvider = fingerprintProvider;
        this.maintenanceModeStateStore = maintenanceModeStateStore;
        this.storageMigrationStateStore = storageMigrationStateStore;
        this.platformMaintenanceStateStore = platformMaintenanceStateStore;
        this.subscriptionAccessStateStore = subscriptionAccessStateStore;
        this.storageTargetReconciler = storageTargetReconciler;
        this.cloudRecoveryGate = cloudRecoveryGate;
        this.storageUsageClient = storageUsageClient;
        this.storageUsageStateStore = storageUsageStateStore;
        this.logger = logger;
    }

    /// <summary>
    /// The first check runs before the timer exists, so a shutdown or licence problem is caught at
    /// startup. Until the provisioning file and the service activation are both there it looks
    /// again every few seconds, so an activation made while the service runs takes effect at once.
    /// If RunCheckAsync throws, the exception leaves ExecuteAsync and no further hourly checks run.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Run one check right away instead of waiting for the first hourly tick.
        while (!await RunCheckAsync(stoppingToken).ConfigureAwait(false))
        {
            await Task.Delay(ActivationPollInterval, stoppingToken).ConfigureAwait(false);
        }

        // PeriodicTimer does not queue missed ticks. If a check takes longer than an hour, the
        // next tick fires once rather than several times.
        using var timer = new PeriodicTimer(CheckInterval);
        // The loop ends when WaitForNextTickAsync throws OperationCanceledException on stop. That
        // exception is not caught here, so the host treats it as the normal end of the service.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            await RunCheckAsync(stoppingToken).ConfigureAwait(false);
        }
    }
}
