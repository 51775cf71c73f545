/*
 * Carries the outcome of one license check: whether the application may keep running, a reason
 * text, and the subscription, maintenance, storage-migration, pause and identity details copied
 * from the platform's reply. Allow and Block pass their arguments straight into the positional
 * constructor and differ only in the first one.
 */
namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Every member except ShouldContinue and Reason is optional, so a decision built without a server
/// reply, as after a connectivity failure, has SubscriptionStatus "Unknown",
/// RenewalReminderLeadDays 14, and every flag false and every date, string and id null.
/// </summary>
public sealed record KillSwitchDecision(bool ShouldContinue, string Reason, string SubscriptionStatus = "Unknown", DateTimeOffset? SubscriptionEndDate = null, int RenewalReminderLeadDays = 14, bool IsMaintenanceModeActive = false, DateTimeOffset? ScheduledMaintenanceAtUtc = null, bool IsStorageMigrationActive = false, DateTimeOffset? ScheduledStorageMigrationAtUtc = null, string? EncryptedStorageCredentials = null, bool SubscriptionPausedByPlatform = false, string? SubscriptionPauseReason = null, bool IsPlatformMaintenanceActive = false, DateTimeOffset? ScheduledPlatformMaintenanceAtUtc = null, string? PlatformMaintenanceMessage = null, Guid? TenantMachineId = null, Guid? SubscriptionId = null)
{
    /// <summary>
    /// Sets ShouldContinue to true; its defaults equal the record's, so passing only a reason gives
    /// the same values as the constructor called with true and that reason.
    /// </summary>
    public static KillSwitchDecision Allow(string reason,
        string subscriptionStatus = "Unknown",
        DateTimeOffset? subscriptionEndDate = null,
        int renewalReminderLeadDays = 14,
        bool isMaintenanceModeActive = false,
        DateTimeOffset? scheduledMaintenanceAtUtc = null,
        bool isStorageMigrationActive = false,
        DateTimeOffset? scheduledStorageMigrationAtUtc = null,
        string? encryptedStorageCredentials = null,
        bool subscriptionPausedByPlatform = false,
        string? subscriptionPauseReason = null,
        bool isPlatformMaintenanceActive = false,
        DateTimeOffset? scheduledPlatformMaintenanceAtUtc = null,
        string? platformMaintenanceMessage = null,
        Guid? tenantMachineId = null,
        Guid? subscriptionId = null)
        => new(true, reason, subscriptionStatus, subscriptionEndDate, renewalReminderLeadDays, isMaintenanceModeActive, scheduledMaintenanceAtUtc, isStorageMigrationActive, scheduledStorageMigrationAtUtc, encryptedStorageCredentials, subscriptionPausedByPlatform, subscriptionPauseReason, isPlatformMaintenanceActive, scheduledPlatformMaintenanceAtUtc, platformMaintenanceMessage, tenantMachineId, subscriptionId);

    /// <summary>
    /// Sets ShouldContinue to false and forwards the rest in positional order; same-typed
    /// neighbours, such as the three DateTimeOffset? dates, would still compile if swapped, so the
    /// order must match the record exactly.
    /// </summary>
    public static KillSwitchDecision Block(string reason,
        string subscriptionStatus = "Unknown",
        DateTimeOffset? subscriptionEndDate = null,
        int renewalReminderLeadDays = 14,
        bool isMaintenanceModeActive = false,
        DateTimeOffset? scheduledMaintenanceAtUtc = null,
        bool isStorageMigrationActive = false,
        DateTimeOffset? scheduledStorageMigrationAtUtc = null,
        string? encryptedStorageCredentials = null,
        bool subscriptionPausedByPlatform = false,
        string? subscriptionPauseReason = null,
        bool isPlatformMaintenanceActive = false,
        DateTimeOffset? scheduledPlatformMaintenanceAtUtc = null,
        string? platformMaintenanceMessage = null,
        Guid? tenantMachineId = null,
        Guid? subscriptionId = null)
        => new(false, reason, subscriptionStatus, subscriptionEndDate, renewalReminderLeadDays, isMaintenanceModeActive, scheduledMaintenanceAtUtc, isStorageMigrationActive, scheduledStorageMigrationAtUtc, encryptedStorageCredentials, subscriptionPausedByPlatform, subscriptionPauseReason, isPlatformMaintenanceActive, scheduledPlatformMaintenanceAtUtc, platformMaintenanceMessage, tenantMachineId, subscriptionId);
}
