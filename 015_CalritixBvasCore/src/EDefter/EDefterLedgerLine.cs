using System;
namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// E-Defter XBRL Açık Defter (Yevmiye) dosyasından ayrıştırılmış tek bir <c>kalemSatir</c>.
/// Fiş başlık alanları her satırın yanına denormalize kopyalanır.
/// </summary>
public sealed class EDefterLedgerLine
{
    public required string DocumentUniqueId { get; init; }

    public DateOnly PeriodCoveredStart { get; init; }

    public DateOnly PeriodCoveredEnd { get; init; }

    /// <summary>
    /// EntryNumber groups lines of one entry; LineNumber is text and is compared as a string, not
    /// numerically.
    /// </summary>
    public required string EntryNumber { get; init; }

    public string? EntryComment { get; init; }

    public string? BatchId { get; init; }

    public required string LineNumber { get; init; }

    public required string AccountMainId { get; init; }

    public string? AccountMainDescription { get; init; }

    public string? AccountSubId { get; init; }

    public string? AccountSubDescription { get; init; }

    /// <summary>
    /// Amount holds the value without sign; the side comes from DebitCreditCode.
    /// </summary>
    public decimal Amount { get; init; }

    public required string DebitCreditCode { get; init; }

    public DateOnly PostingDate { get; init; }

    public string? DocumentType { get; init; }

    public string? DocumentTypeDescription { get; init; }

    public string? DocumentNumber { get; init; }

    public string? DocumentReference { get; init; }

    /// <summary>
    /// Nullable because not every line carries a source document date, unlike PostingDate.
    /// </summary>
    public DateOnly? DocumentDate { get; init; }

    public string? DetailComment { get; init; }

    /// <summary>
    /// Only "D" in any case counts as debit; every other code, including unexpected ones, is
    /// treated as credit.
    /// </summary>
    public bool IsDebit => string.Equals(DebitCreditCode, "D", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The most detailed account code of the line: the sub account when present, otherwise the main account.
    /// </summary>
    public string HesapKodu => string.IsNullOrWhiteSpace(AccountSubId) ? AccountMainId : AccountSubId;
}
