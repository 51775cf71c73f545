/*
 * Immutable records that carry an online checkout session and a snapshot of a self-service
 * membership's status.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record OnlineCheckoutSession(
    string ProviderSessionId,
    string CheckoutUrl,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Every field after StatusKind may be absent, and the last three default to null, false and null
/// when omitted.
/// </summary>
public sealed record SelfServiceMembershipStatus(
    string StatusKind,
    Guid? SubscriptionId,
    Guid? PaymentId,
    decimal? Amount,
    string? Currency,
    DateTimeOffset? DueAtUtc,
    string? PaymentStatus,
    string? RejectionReason = null,
    bool PausedByPlatform = false,
    string? PauseReason = null);
