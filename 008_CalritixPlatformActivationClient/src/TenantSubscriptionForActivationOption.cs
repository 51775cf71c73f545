namespace Calritix.Platform.ActivationClient;

/// <summary>Anahtar talebi için seçilebilecek abonelik seçeneği.</summary>
public sealed record TenantSubscriptionForActivationOption(
    Guid SubscriptionId,
    string Status,
    DateTimeOffset? StartDate,
    DateTimeOffset? EndDate,
    string BillingCycle,
    decimal? PriceAmount,
    string? PriceCurrency,
    int? UserLimit,
    bool HasActivationKeyIssued);
