namespace Calritix.Bvas.Core.Erp;

/// <summary>
/// One manual ERP table: the query id the connectors serve, the Excel/column headers and whether a
/// period (quarter) must be chosen on upload.
/// </summary>
public sealed class ManualErpTemplateDefinition
{
    public required string QueryId { get; init; }
    public required string TableName { get; init; }
    public required IReadOnlyList<string> Headers { get; init; }
    public bool RequiresDonem { get; init; }
}

public static class ManualErpTemplateDefinitions
{
    public static ManualErpTemplateDefinition BalanceSheet { get; } = new()
    {
        QueryId = "bilanco",
        TableName = "Bilanço",
        Headers = ["HESAP_KODU", "HESAP_ADI", "HESAP_TIPI", "BOLUM_KODU", "GRUP_KODU", "BAKIYE"],
    };

    public static ManualErpTemplateDefinition IncomeStatement { get; } = new()
    {
        QueryId = "gelir-tablosu",
        TableName = "Gelir Tablosu",
        Headers = ["HESAP_KODU", "HESAP_ADI", "GRUP_ADI", "TUTAR"],
    };

    /// <summary>
    /// Rows carry their own YEVMIYETARIHI, so the upload needs no period; they are stored per month.
    /// </summary>
    public static ManualErpTemplateDefinition CombinedJournal { get; } = new()
    {
        QueryId = "birlestirilmis-veriler",
        TableName = "Birleştirilmiş Veriler",
        Headers =
        [
            "YEVMIYETARIHI", "YEVMIYEMADDENO", "HESAPADI", "HESAPKODU", "BORC", "ALACAK", "ILGILI", "ILGILITC",
            "ILGILIBANKASUBE", "BANKAHESAPIBAN", "ILGILIVERGIDAIRESI", "ACIKLAMA", "FISTIP",
        ],
    };

    public static ManualErpTemplateDefinition InterimTrialBalance { get; } = new()
    {
        QueryId = "gecici-mizan",
        TableName = "Geçici Mizan",
        Headers = ["HESAP_KODU", "HS_ADI", "BORC_TOPLAM", "ALACAK_TOPLAM", "BORC_KALAN", "ALACAK_KALAN"],
        RequiresDonem = true,
    };

    public static ManualErpTemplateDefinition FinalTrialBalance { get; } = new()
    {
        QueryId = "kesin-mizan",
        TableName = "Kesin Mizan",
        Headers = ["HESAP_KODU", "HS_ADI", "BORC_TOPLAM", "ALACAK_TOPLAM", "BORC_KALAN", "ALACAK_KALAN"],
    };

    public static IReadOnlyList<ManualErpTemplateDefinition> All { get; } =
        [BalanceSheet, IncomeStatement, CombinedJournal, InterimTrialBalance, FinalTrialBalance];
}
