/*
 * Turns one subscription option into display-ready values. Only the exact ordinal status "Active"
 * is selectable, and statuses without a translation are shown unchanged.
 */
using System;
using Calritix.Platform.ActivationClient;

namespace Calritix.Platform.Activation.Ui;

public sealed class TenantSubscriptionOptionViewModel
{
  public TenantSubscriptionOptionViewModel(TenantSubscriptionForActivationOption source)
  {
    this.SubscriptionId = source.SubscriptionId;
    this.IsSelectable = string.Equals(source.Status, "Active", StringComparison.Ordinal);
    this.StatusDisplay = source.Status switch
    {
      "Active" => "Aktif",
      "PendingPayment" => "Ödeme Bekliyor",
      "Paused" => "Duraklatıldı",
      "Cancelled" => "İptal Edildi",
      "Expired" => "Süresi Doldu",
      _ => source.Status,
    };
    // A missing start date shows a dash even when an end date exists, while a missing end date
    // shows open-ended text after the start date.
    this.DateRangeDisplay = source.StartDate is { } start
      ? $"{start:dd.MM.yyyy} - {source.EndDate?.ToString("dd.MM.yyyy") ?? "süresiz"}"
      : "-";
    // Trim drops the trailing space when the currency is null or empty; for example, amount 1234.5
    // becomes "1234.50" with current-culture group separators and no suffix.
    this.PriceDisplay = source.PriceAmount is { } amount ? $"{amount:N2} {source.PriceCurrency}".Trim() : "-";
  }

  public Guid SubscriptionId { get; }
  public bool IsSelectable { get; }
  public string StatusDisplay { get; }
  public string DateRangeDisplay { get; }
  public string PriceDisplay { get; }
}
