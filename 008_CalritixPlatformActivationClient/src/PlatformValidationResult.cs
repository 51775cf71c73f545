/*
 * Holds the platform's validation response as a positional record that System.Text.Json
 * deserializes through its constructor. The property-targeted JsonPropertyName attributes map each
 * camelCase JSON key onto the generated property.
 */
using System.Text.Json.Serialization;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Only IsValid and Message are required. Every other parameter has a default that System.Text.Json
/// uses when the key is absent: "None" for the status, 14 reminder lead days, false for each flag,
/// and null for the dates, strings and ids.
/// </summary>
public sealed record PlatformValidationResult(
    [property: JsonPropertyName("isValid")] bool IsValid,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("subscriptionStatus")] string SubscriptionStatus = "None",
    [property: JsonPropertyName("subscriptionEndDate")] DateTimeOffset? SubscriptionEndDate = null,
    [property: JsonPropertyName("renewalReminderLeadDays")] int RenewalReminderLeadDays = 14,
    [property: JsonPropertyName("isMaintenanceModeActive")] bool IsMaintenanceModeActive = false,
    [property: JsonPropertyName("scheduledMaintenanceAtUtc")] DateTimeOffset? ScheduledMaintenanceAtUtc = null,
    [property: JsonPropertyName("isStorageMigrationActive")] bool IsStorageMigrationActive = false,
    [property: JsonPropertyName("scheduledStorageMigrationAtUtc")] DateTimeOffset? ScheduledStorageMigrationAtUtc = null,
    [property: JsonPropertyName("encryptedStorageCredentials")] string? EncryptedStorageCredentials = null,
    [property: JsonPropertyName("subscriptionPausedByPlatform")] bool SubscriptionPausedByPlatform = false,
    [property: JsonPropertyName("subscriptionPauseReason")] string? SubscriptionPauseReason = null,
    [property: JsonPropertyName("isPlatformMaintenanceActive")] bool IsPlatformMaintenanceActive = false,
    [property: JsonPropertyName("scheduledPlatformMaintenanceAtUtc")] DateTimeOffset? ScheduledPlatformMaintenanceAtUtc = null,
    [property: JsonPropertyName("platformMaintenanceMessage")] string? PlatformMaintenanceMessage = null,
    [property: JsonPropertyName("tenantMachineId")] Guid? TenantMachineId = null,
    [property: JsonPropertyName("subscriptionId")] Guid? SubscriptionId = null);
