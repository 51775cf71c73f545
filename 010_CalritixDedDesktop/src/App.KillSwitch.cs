using System.Security.Cryptography;
using System.Text.Json;
using Calritix.Ded.Desktop.Activation;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Ded.Desktop;

public partial class App
{
    /// <summary>
    /// Asks the platform whether this installation may keep running. The tenant comes from the
    /// verified licence (or the stored service activation info), the machine from its fingerprint.
    /// The enforcer's failure streak is persisted so it carries over restarts, and the licence
    /// claims are put into the claims cache. Developer mode does not override the platform's answer.
    /// </summary>
    private static async Task<KillSwitchCheckResult> RunKillSwitchCheckAsync(
        IServiceProvider activationServices,
        DedActivationRuntimeStateStore runtimeStateStore,
        ProvisioningGeneralSettings? provisioningGeneral,
        bool developerModeEnabled,
        ActivationClaimsCache claimsCache)
    {
        var claims = TryReadLicenseClaims(provisioningGeneral);
        if (claims is not null)
            claimsCache.Set(claims);

        var serviceInfo = activationServices.GetRequiredService<IServiceActivationInfoStore>().TryRead();
        var tenantId = claims?.TenantId ?? serviceInfo?.TenantId;
        var persisted = runtimeStateStore.TryRead();

        // Without a product code or a tenant there is nothing the platform can validate.
        if (provisioningGeneral is null || string.IsNullOrWhiteSpace(provisioningGeneral.ProductCode) || tenantId is null || tenantId == Guid.Empty)
        {
            Serilog.Log.Warning("Kill-switch kontrolü yapılamadı: ürün kodu veya tenant bilgisi yok.");
            return new KillSwitchCheckResult(false, "Unknown", null);
        }

        var fingerprintProvider = activationServices.GetRequiredService<IMachineFingerprintProvider>();
        var fingerprint = await Task.Run(fingerprintProvider.GetFingerprint).ConfigureAwait(true);

        var request = new PlatformValidationRequest(
            provisioningGeneral.ProductCode,
            tenantId.Value,
            fingerprint,
            persisted?.ActivatedUserEmail ?? serviceInfo?.ActivatedUserEmail,
            claims?.SubscriptionId ?? serviceInfo?.SubscriptionId);

        var enforcer = activationServices.GetRequiredService<KillSwitchEnforcer>();
        var decision = await enforcer.CheckAsync(request).ConfigureAwait(true);

        // Re-read so fields other dialogs saved meanwhile are kept.
        var current = runtimeStateStore.TryRead() ?? persisted ?? new ActivationRuntimeState();
        runtimeStateStore.Save(current with { ConsecutiveConnectivityFailures = enforcer.ConsecutiveConnectivityFailures });

        if (decision.ShouldContinue)
            Serilog.Log.Information("Kill-switch: {Reason} (abonelik: {Status})", decision.Reason, decision.SubscriptionStatus);
        else
            Serilog.Log.Warning("Kill-switch durdurma kararı: {Reason} (abonelik: {Status})", decision.Reason, decision.SubscriptionStatus);

        return new KillSwitchCheckResult(
            decision.ShouldContinue,
            decision.SubscriptionStatus,
            decision.SubscriptionEndDate,
            decision.RenewalReminderLeadDays);
    }

    /// <summary>
    /// Claims of the stored licence, only when its signature verifies against the provisioned key.
    /// </summary>
    private static ActivationLicenseClaims? TryReadLicenseClaims(ProvisioningGeneralSettings? provisioningGeneral)
    {
        try
        {
            if (provisioningGeneral is null || string.IsNullOrWhiteSpace(provisioningGeneral.ActivationPublicKeyPem)
                || !File.Exists(ActivationFileLocator.FilePath))
                return null;

            var license = ActivationLicenseFileFormat.Read(File.ReadAllBytes(ActivationFileLocator.FilePath));
            using var verifier = new RsaActivationLicenseVerifier(provisioningGeneral.ActivationPublicKeyPem);
            return verifier.Verify(license) ? ActivationLicenseClaims.FromJsonBytes(license.Payload) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}
