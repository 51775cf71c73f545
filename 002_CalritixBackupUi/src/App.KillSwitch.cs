using System.Windows;
using Calritix.Backup.Application.Provisioning;
using Calritix.Backup.Ui.Activation;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.MessageBox.Ui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Ui;

public partial class App
{
    /// <summary>Product code the activation form and the kill-switch check use when the provisioning file names none, as the service does.</summary>
    private const string DefaultProductCode = "yedekleme";

    /// <summary>
    /// Asks the platform whether this installation may keep running. The tenant comes from the
    /// verified licence (or the stored service activation info), the machine from its fingerprint.
    /// The enforcer's failure streak is persisted so it carries over restarts. Developer mode is
    /// only logged: it does not override the platform's answer.
    /// </summary>
    private static async Task<KillSwitchCheckResult> RunKillSwitchCheckAsync(
        IHost host,
        BackupActivationRuntimeStateStore runtimeStateStore,
        ProvisioningGeneralSettings? provisioningGeneral,
        bool developerModeEnabled)
    {
        var services = host.Services;
        var logger = services.GetRequiredService<ILogger<App>>();
        var claims = BackupCurrentTenantIdProvider.TryReadVerifiedClaims(services.GetRequiredService<IProvisioningSettingsReader>());
        var serviceInfo = services.GetRequiredService<IServiceActivationInfoStore>().TryRead();
        var tenantId = claims?.TenantId ?? serviceInfo?.TenantId;
        var persisted = runtimeStateStore.TryRead();

        if (provisioningGeneral is null || tenantId is null || tenantId == Guid.Empty)
        {
            logger.LogWarning("Kill-switch kontrolü yapılamadı: provisioning veya tenant bilgisi yok (geliştirici modu: {DeveloperMode}).", developerModeEnabled);
            return new KillSwitchCheckResult(false, "Unknown", null);
        }

        var fingerprintProvider = services.GetRequiredService<IMachineFingerprintProvider>();
        var fingerprint = await Task.Run(fingerprintProvider.GetFingerprint).ConfigureAwait(true);
        var request = new PlatformValidationRequest(
            string.IsNullOrWhiteSpace(provisioningGeneral.ProductCode) ? DefaultProductCode : provisioningGeneral.ProductCode,
            tenantId.Value,
            fingerprint,
            persisted?.ActivatedUserEmail ?? serviceInfo?.ActivatedUserEmail,
            claims?.SubscriptionId ?? serviceInfo?.SubscriptionId);

        var enforcer = services.GetRequiredService<KillSwitchEnforcer>();
        var decision = await enforcer.CheckAsync(request).ConfigureAwait(true);

        // Re-read so fields other dialogs saved meanwhile are kept.
        var current = runtimeStateStore.TryRead() ?? persisted ?? new ActivationRuntimeState();
        runtimeStateStore.Save(current with { ConsecutiveConnectivityFailures = enforcer.ConsecutiveConnectivityFailures });

        if (decision.ShouldContinue)
        {
            logger.LogInformation("Kill-switch: {Reason} (abonelik: {Status})", decision.Reason, decision.SubscriptionStatus);
        }
        else
        {
            logger.LogWarning("Kill-switch durdurma kararı: {Reason} (abonelik: {Status}, geliştirici modu: {DeveloperMode})", decision.Reason, decision.SubscriptionStatus, developerModeEnabled);
            AppMessageBox.Show(
                $"Chrono Backup lisansı doğrulanamadı:\n\n{decision.Reason}",
                "Lisans Doğrulama",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return new KillSwitchCheckResult(
            decision.ShouldContinue,
            decision.SubscriptionStatus,
            decision.SubscriptionEndDate,
            decision.RenewalReminderLeadDays,
            decision.SubscriptionPausedByPlatform,
            decision.IsPlatformMaintenanceActive,
            decision.ScheduledPlatformMaintenanceAtUtc,
            decision.PlatformMaintenanceMessage);
    }
}
