using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;

namespace Calritix.Backup.Service;

public sealed partial class KillSwitchBackgroundCheckService
{
    /// <summary>Product code the applications fall back to when the provisioning file names none.</summary>
    private const string DefaultProductCode = "yedekleme";

    /// <summary>The service's own block while the provisioning file or the service activation is missing.</summary>
    private const string NotActivatedReason = "Servis etkinleştirilmemiş.";

    /// <summary>
    /// Asks the platform (through the enforcer and its policy) whether this installation may go on,
    /// then keeps the service's platform states, the "Platform Depolama" target and the storage usage
    /// in step with the answer. Without the provisioning file or the service activation new backups
    /// are blocked at once, with no platform call, the cloud recovery gate is left unresolved and
    /// false is returned. Without an answer only a block is written: a tolerated connection failure
    /// never lifts a block the platform set, only the service's own "not activated" block. The
    /// failure streak is saved after each check. The cloud recovery gate hears about the platform
    /// storage after every check, also a failed one.
    /// </summary>
    private async Task<bool> RunCheckAsync(CancellationToken cancellationToken)
    {
        ActivationLicenseClaims? storageClaims = null;
        string? clientApiKey = null;
        var activated = true;
        try
        {
            var general = this.provisioningSettingsReader.TryReadGeneralSettings();
            ServiceActivationInfo? activation = this.serviceActivationInfoStore.TryRead();
            if (general is null || activation is null)
            {
                // Nothing to ask the platform about: an install that was never activated makes no new backups.
                activated = false;
                if (!this.activationMissingReported)
                {
                    this.activationMissingReported = true;
                    this.logger.LogWarning("Kill-switch: provisioning dosyası veya servis aktivasyonu yok; yeni yedeklemeler engellendi.");
                    this.subscriptionAccessStateStore.Save(new SubscriptionAccessState(true, NotActivatedReason));
                }

                return false;
            }

            this.activationMissingReported = false;

            var productCode = string.IsNullOrWhiteSpace(general.ProductCode) ? DefaultProductCode : general.ProductCode;
            var fingerprint = this.fingerprintProvider.GetFingerprint();

            var decision = await this.killSwitchEnforcer.CheckAsync(
                new PlatformValidationRequest(productCode, activation.TenantId, fingerprint, activation.ActivatedUserEmail, activation.SubscriptionId),
                cancellationToken).ConfigureAwait(false);
            var platformAnswered = this.killSwitchEnforcer.ConsecutiveConnectivityFailures == 0;
            var runtimeState = this.runtimeStateStore.TryRead() ?? new ActivationRuntimeState();
            this.runtimeStateStore.Save(runtimeState with { ConsecutiveConnectivityFailures = this.killSwitchEnforcer.ConsecutiveConnectivityFailures });

            if (decision.ShouldContinue)
            {
                this.logger.LogInformation("Kill-switch: {Reason} (abonelik: {Status})", decision.Reason, decision.SubscriptionStatus);
            }
            else
            {
                this.logger.LogWarning("Kill-switch durdurma kararı: {Reason} (abonelik: {Status})", decision.Reason, decision.SubscriptionStatus);
            }

            if (platformAnswered)
            {
                this.maintenanceModeStateStore.Save(new MaintenanceModeState(decision.IsMaintenanceModeActive, decision.ScheduledMaintenanceAtUtc));
                this.storageMigrationStateStore.Save(new StorageMigrationState(decision.IsStorageMigrationActive, decision.ScheduledStorageMigrationAtUtc));
                this.platformMaintenanceStateStore.Save(new PlatformMaintenanceState(decision.IsPlatformMaintenanceActive, decision.ScheduledPlatformMaintenanceAtUtc, decision.PlatformMaintenanceMessage));
            }

            var notActivatedBlock = this.subscriptionAccessStateStore.TryRead() is { IsNewBackupBlocked: true, Reason: NotActivatedReason };
            if (platformAnswered || !decision.ShouldContinue || notActivatedBlock)
            {
                var expired = string.Equals(decision.SubscriptionStatus, "Expired", StringComparison.OrdinalIgnoreCase);
                var blocked = !decision.ShouldContinue || expired;
                var reason = !blocked
                    ? decision.Reason
                    : expired && decision.ShouldContinue
                        ? "Abonelik süresi doldu."
                        : decision.SubscriptionPauseReason ?? decision.Reason;
                this.subscriptionAccessStateStore.Save(new SubscriptionAccessState(blocked, reason));
            }

            if (!platformAnswered || string.IsNullOrWhiteSpace(general.PlatformApiKey))
            {
                return true;
            }

            await this.storageTargetReconciler.ReconcileAsync(decision.EncryptedStorageCredentials, general.PlatformApiKey, activation.TenantId, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(decision.EncryptedStorageCredentials))
            {
                var storage = StorageCredentialEnvelope.Decrypt(general.PlatformApiKey, activation.TenantId, decision.EncryptedStorageCredentials);
                storageClaims = new ActivationLicenseClaims(
                    activation.TenantId,
                    Guid.Empty,
                    0,
                    DateTimeOffset.UtcNow,
                    null,
                    storage.Endpoint,
                    storage.BucketName,
                    storage.AccessKey,
                    storage.SecretKey,
                    storage.UseSsl,
                    decision.SubscriptionId ?? activation.SubscriptionId,
                    TenantMachineId: decision.TenantMachineId ?? activation.TenantMachineId);
                clientApiKey = general.PlatformApiKey;
            }

            if ((decision.SubscriptionId ?? activation.SubscriptionId) is { } subscriptionId)
            {
                await this.RefreshStorageUsageAsync(subscriptionId, fingerprint, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            this.logger.LogError(exception, "Kill-switch kontrolü tamamlanamadı.");
        }
        finally
        {
            if (activated && !cancellationToken.IsCancellationRequested)
            {
                await this.cloudRecoveryGate.UsePlatformStorageAsync(storageClaims, clientApiKey, cancellationToken).ConfigureAwait(false);
            }
        }

        return true;
    }

    private async Task RefreshStorageUsageAsync(Guid subscriptionId, string fingerprint, CancellationToken cancellationToken)
    {
        try
        {
            PlatformStorageUsageResult? usage = await this.storageUsageClient.GetStorageUsageAsync(subscriptionId, fingerprint, cancellationToken).ConfigureAwait(false);
            if (usage is not null)
            {
                this.storageUsageStateStore.Save(new StorageUsageState(
                    usage.HasMeasurement,
                    usage.SyncQuotaBytes,
                    usage.SyncUsedBytes,
                    usage.BackupQuotaBytes,
                    usage.BackupUsedBytes,
                    usage.MeasuredAtUtc,
                    usage.Status ?? "Unknown",
                    DateTimeOffset.UtcNow));
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException)
        {
            this.logger.LogWarning(exception, "Depolama kullanımı alınamadı.");
        }
    }
}
