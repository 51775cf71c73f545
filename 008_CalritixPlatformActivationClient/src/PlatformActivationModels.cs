/*
 * Immutable records carry the activation client's data: a validation request keyed by product
 * code, tenant and machine fingerprint, storage quota and usage byte counts, and a maintenance
 * notice.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record PlatformValidationRequest(
    string ProductCode,
    Guid TenantId,
    string MachineFingerprint,
    string? UserEmail = null,
    Guid? SubscriptionId = null);

public sealed record PlatformStorageUsageResult(
    bool HasMeasurement,
    long SyncQuotaBytes,
    long SyncUsedBytes,
    long BackupQuotaBytes,
    long BackupUsedBytes,
    DateTimeOffset? MeasuredAtUtc,
    string? Status);

public sealed record PlatformMaintenanceState(
    bool IsActive,
    DateTimeOffset? ScheduledAtUtc,
    string? Message);
