/*
 * Immutable records for the self-service flow: a product and its price list, the result of
 * creating a subscription with its first payment, a payment's status, and the manual and online
 * payment choices on offer.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record SelfServiceProductPrice(
    Guid PriceId,
    int? StorageGigabytesBaseline,
    decimal Amount,
    string Currency,
    string? BillingCycle);

public sealed record SelfServiceProductCatalog(
    Guid ProductId,
    string Name,
    string PricingBasis,
    IReadOnlyList<SelfServiceProductPrice> Prices);

public sealed record SelfServiceSubscriptionResult(
    Guid SubscriptionId,
    Guid PaymentId,
    decimal Amount,
    string Currency,
    string BillingCycle,
    DateTimeOffset DueAtUtc);

public sealed record SelfServicePaymentStatus(
    Guid PaymentId,
    string Status);

public sealed record SelfServiceManualPaymentMethod(
    string Method,
    bool IsEnabledForSelfService,
    string? InstructionsText,
    string? IbanNumber);

public sealed record SelfServiceOnlinePaymentProvider(string DisplayName);

/// <summary>
/// OnlineProvider is nullable, so null expresses that no online provider is offered. Each manual
/// method carries its own self-service enable flag.
/// </summary>
public sealed record SelfServicePaymentOptions(
    IReadOnlyList<SelfServiceManualPaymentMethod> ManualMethods,
    SelfServiceOnlinePaymentProvider? OnlineProvider);
