/*
 * Holds one subscription's data and turns its status, dates and price into Turkish display text,
 * with a dash standing in for missing values.
 */
namespace Calritix.Platform.ActivationClient;

public sealed record SelfServiceSubscriptionSummary(
    Guid SubscriptionId,
    Guid ProductId,
    string ProductName,
    string Status,
    long StorageQuotaBytes,
    DateTimeOffset? StartDate,
    DateTimeOffset? EndDate,
    DateTimeOffset? RenewalDate,
    decimal? PriceAmount,
    string PriceCurrency,
    string BillingCycle,
    int? UserLimit)
{
    /// <summary>
    /// Known status codes map to Turkish labels; any other code, including null, passes through
    /// unchanged.
    /// </summary>
    public string StatusText => Status switch
    {
        "Active" => "Aktif",
        "Paused" => "Duraklatıldı",
        "PendingPayment" => "Ödeme Bekliyor",
        "Cancelled" => "Silindi",
        "Expired" => "Süresi Doldu",
        _ => Status
    };

    public string StartDateText => StartDate?.ToString("dd.MM.yyyy") ?? "-";

    public string EndDateText => EndDate?.ToString("dd.MM.yyyy") ?? "-";

    /// <summary>
    /// N2 uses the current culture's separators with two decimals, so 1234.5 with "TRY" becomes
    /// "1,234.50 TRY" under an English culture.
    /// </summary>
    public string PriceText => PriceAmount is null
        ? "-"
        : $"{PriceAmount:N2} {PriceCurrency}";
}
