/*
 * Turns each platform validation call into a continue-or-stop decision and counts how many calls
 * in a row failed to reach the platform. CheckAsync calls the validation client: any reply resets
 * the counter and is copied into an Allow or Block decision, while an exception matched by
 * IsConnectivityFailure goes to HandleConnectivityFailure, which applies the configured policy.
 * The counter is plain instance state with no locking, so overlapping CheckAsync calls on one
 * instance share it.
 */
namespace Calritix.Platform.ActivationClient;

public sealed class KillSwitchEnforcer
{
    private readonly IPlatformValidationClient validationClient;
    private readonly KillSwitchOptions options;
    /// <summary>
    /// Only HandleConnectivityFailure raises this and only a completed ValidateAsync call resets
    /// it.
    /// </summary>
    private int consecutiveConnectivityFailures;

    public KillSwitchEnforcer(IPlatformValidationClient validationClient, KillSwitchOptions options, int initialConsecutiveConnectivityFailures = 0)
    {
        // With FailOpen a limit below 1 is rejected, and a limit of 1 means the first failure
        // already blocks; FailClosed never reads the limit.
        if (options.Policy == KillSwitchPolicy.FailOpen && options.MaxConsecutiveFailuresBeforeStop < 1)
            throw new ArgumentOutOfRangeException(nameof(options), "FailOpen politikasında MaxConsecutiveFailuresBeforeStop en az 1 olmalı.");

        this.validationClient = validationClient;
        this.options = options;
        // A negative starting count becomes zero, so a count passed in can only bring the enforcer
        // closer to blocking.
        this.consecutiveConnectivityFailures = Math.Max(0, initialConsecutiveConnectivityFailures);
    }

    public int ConsecutiveConnectivityFailures => consecutiveConnectivityFailures;

    public async Task<KillSwitchDecision> CheckAsync(PlatformValidationRequest request, CancellationToken cancellationToken = default)
    {
        PlatformValidationResult result;

        try
        {
            result = await validationClient.ValidateAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsConnectivityFailure(ex))
        {
            return HandleConnectivityFailure();
        }

        // A reply marked invalid still shows the platform is reachable, so it resets the counter
        // as well.
        consecutiveConnectivityFailures = 0;

        return result.IsValid
            ? KillSwitchDecision.Allow("Sunucu doğruladı.", result.SubscriptionStatus, result.SubscriptionEndDate, result.RenewalReminderLeadDays, result.IsMaintenanceModeActive, result.ScheduledMaintenanceAtUtc, result.IsStorageMigrationActive, result.ScheduledStorageMigrationAtUtc, result.EncryptedStorageCredentials, result.SubscriptionPausedByPlatform, result.SubscriptionPauseReason, result.IsPlatformMaintenanceActive, result.ScheduledPlatformMaintenanceAtUtc, result.PlatformMaintenanceMessage, result.TenantMachineId, result.SubscriptionId)
            : KillSwitchDecision.Block(result.Message ?? "Sunucu lisansı geçersiz olarak işaretledi.", result.SubscriptionStatus, result.SubscriptionEndDate, result.RenewalReminderLeadDays, result.IsMaintenanceModeActive, result.ScheduledMaintenanceAtUtc, result.IsStorageMigrationActive, result.ScheduledStorageMigrationAtUtc, result.EncryptedStorageCredentials, result.SubscriptionPausedByPlatform, result.SubscriptionPauseReason, result.IsPlatformMaintenanceActive, result.ScheduledPlatformMaintenanceAtUtc, result.PlatformMaintenanceMessage, result.TenantMachineId, result.SubscriptionId);
    }

    /// <summary>The exceptions a validation call ends with when the platform could not be reached.</summary>
    public static bool IsConnectivityFailure(Exception exception) => exception is HttpRequestException
        or TaskCanceledException
        or System.Net.Sockets.SocketException
        or InvalidOperationException;

    private KillSwitchDecision HandleConnectivityFailure()
    {
        consecutiveConnectivityFailures++;

        // Blocks on every failure, yet the counter has already risen, so the property reports the
        // streak under either policy.
        if (options.Policy == KillSwitchPolicy.FailClosed)
            return KillSwitchDecision.Block("Platforma ulaşılamadı (Fail-Closed politikası).", subscriptionStatus: "Unknown");

        // With the default limit 2, the first failure makes the count 1 and allows; the second
        // makes it 2 and blocks, as does each later one until a reply resets it.
        if (consecutiveConnectivityFailures < options.MaxConsecutiveFailuresBeforeStop)
        {
            return KillSwitchDecision.Allow(
                $"Platforma ulaşılamadı ({consecutiveConnectivityFailures}/{options.MaxConsecutiveFailuresBeforeStop}) " +
                "- Fail-Open politikası altında devam ediliyor.",
                subscriptionStatus: "Unknown");
        }

        return KillSwitchDecision.Block(
            $"Platforma art arda {consecutiveConnectivityFailures}. kez ulaşılamadı " +
            $"(Fail-Open politikasının ayarlanan sınırı: {options.MaxConsecutiveFailuresBeforeStop}).",
            subscriptionStatus: "Unknown");
    }
}
