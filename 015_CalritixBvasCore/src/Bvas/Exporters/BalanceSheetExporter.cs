/*
 * Builds table 4.3, the balance sheet, by running the ERP query "bilanco" separately for fiscal
 * years N-2, N-1 and N. Each year is loaded into a dictionary keyed by account code. GetDataAsync
 * merges the codes of all three years into one sorted list and emits one row per code, with one
 * amount column per year. ExportAsync calls GetDataAsync, so the screen preview and the CSV come
 * from the same rows. Only year N must be reachable; earlier years that cannot be opened or fall
 * below 2000 yield empty dictionaries, and their columns show "0".
 */
using System.Globalization;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Core.Bvas.Exporters;

/// <summary>Tablo 4.3 — Bilanço. N-2/N-1/N mali yılları için AYRI bağlantı denenir — N-2 veya N-1 ulaşılamazsa o yılın
/// kolonuna 0 yazılır, hata verilmez (BVAS_FORMATLAR_v3.md §2.3.3).</summary>
public sealed class BalanceSheetExporter : IBvasTableExporter
{
    /// <summary>
    /// Eleven columns whose order must match the array built per row in GetDataAsync.
    /// </summary>
    private static readonly string[] Headers =
    {
        "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "HESAP KARAKTERİ (AKTİF-PASİF)", "BÖLÜM KODU", "GRUP KODU",
        "HESAP KODU", "HESAP ADI", "N-2 YILI (TL)", "N-1 YILI (TL)", "CARİ YIL (N) (TL)"
    };

    private readonly IErpConnectorFactory _erpConnectorFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public string TableCode => "4.3";
    public string TableName => "Bilanço";

    public BalanceSheetExporter(
        IErpConnectorFactory erpConnectorFactory,
        IApplicationSettingsStore settingsStore,
        ICompanyRepository companyRepository,
        ICurrentCompanyContext companyContext)
    {
        _erpConnectorFactory = erpConnectorFactory;
        _settingsStore = settingsStore;
        _companyRepository = companyRepository;
        _companyContext = companyContext;
    }

    public async Task<BvasTableData> GetDataAsync(int fiscalYear, CancellationToken ct = default, int? donem = null)
    {
        var settings = _settingsStore.Read();
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Entities.Company();

        var n2 = await LoadYearAsync(fiscalYear - 2, ct);
        var n1 = await LoadYearAsync(fiscalYear - 1, ct);
        // Passing required: true means a connector failure for the current year propagates and
        // fails the table, instead of silently producing an empty N column.
        var n = await LoadYearAsync(fiscalYear, ct, required: true);

        // Grouping is turned off, so with a "," separator the value 1234567.5 is written as
        // "1234567,5".
        var numberFormat = new NumberFormatInfo { NumberDecimalSeparator = settings.BvasDecimalSeparator, NumberGroupSeparator = string.Empty };
        var rows = new List<string[]>();
        // A code found in any year gets a row. For example, an account present only in N-2 appears
        // with "0" in the N-1 and N columns.
        foreach (var kod in n2.Keys.Union(n1.Keys).Union(n.Keys).OrderBy(k => k))
        {
            // Name, type, section and group come from the newest year that has the code. The type
            // found here also decides the sign for all three amount columns.
            var adBilgisi = n.GetValueOrDefault(kod) ?? n1.GetValueOrDefault(kod) ?? n2.GetValueOrDefault(kod);
            if (adBilgisi is null) continue;
            rows.Add(
            [
                fiscalYear.ToString(),
                company.CompanyName,
                company.InstitutionCode,
                adBilgisi.HesapTipi,
                adBilgisi.BolumKodu,
                adBilgisi.GrupKodu,
                kod,
                adBilgisi.HesapAdi,
                FormatAmount(n2.GetValueOrDefault(kod)?.Bakiye, adBilgisi.HesapTipi, numberFormat),
                FormatAmount(n1.GetValueOrDefault(kod)?.Bakiye, adBilgisi.HesapTipi, numberFormat),
                FormatAmount(n.GetValueOrDefault(kod)?.Bakiye, adBilgisi.HesapTipi, numberFormat)
            ]);
        }
        return new BvasTableData(Headers, rows);
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        // Settings are read again here only for the header-row flag; the decimal separator was
        // already applied inside GetDataAsync.
        var data = await GetDataAsync(fiscalYear, ct, donem);
        var settings = _settingsStore.Read();

        const string fileName = "4.3_Bilanco.csv";
        var rowCount = await BvasCsvWriter.WriteAsync(Path.Combine(outputFolder, fileName), data.Headers, data.Rows, ct, settings.BvasIncludeHeaderRow);
        // When no account exists in any of the three years, the result is NoData rather than
        // Success.
        return new BvasExportResult { TableCode = TableCode, TableName = TableName, FileName = fileName, RowCount = rowCount, Status = rowCount > 0 ? Entities.BvasSubmissionItemStatus.Success : Entities.BvasSubmissionItemStatus.NoData };
    }

    /// <summary>
    /// Years before 2000 return an empty result without contacting the ERP. For example, fiscal
    /// year 2001 gives N-2 = 1999, whose column is all "0".
    /// </summary>
    private async Task<Dictionary<string, BalanceRow>> LoadYearAsync(int year, CancellationToken ct, bool required = false)
    {
        var result = new Dictionary<string, BalanceRow>();
        if (year < 2000)
            return result;

        IErpConnector connector;
        try
        {
            // Only InvalidOperationException is treated as an unreachable year, and only for a year
            // that is not required. Any other exception from the factory propagates and fails the
            // whole table.
            connector = await _erpConnectorFactory.CreateAsync(_companyContext.CompanyId, year, ct);
        }
        catch (InvalidOperationException) when (!required) // N-2 veya N-1 dönemine ulaşılamıyor — kolona 0 yazılır
        {
            return result;
        }

        // Rows with a blank HESAP_KODU are skipped. A repeated code overwrites the earlier row,
        // and a DBNull BAKIYE becomes 0.
        var queryResult = await connector.ExecuteQueryAsync("bilanco", new Dictionary<string, object?> { ["yil"] = year }, ct);
        foreach (System.Data.DataRow row in queryResult.Rows)
        {
            var kod = Convert.ToString(row["HESAP_KODU"]);
            if (string.IsNullOrWhiteSpace(kod)) continue;
            result[kod!] = new BalanceRow(
                AccountTextNormalizer.NormalizeName(Convert.ToString(row["HESAP_ADI"])) ?? string.Empty,
                AccountTextNormalizer.NormalizeHesapTipi(Convert.ToString(row["HESAP_TIPI"])) ?? string.Empty,
                Convert.ToString(row["BOLUM_KODU"]) ?? string.Empty,
                Convert.ToString(row["GRUP_KODU"]) ?? string.Empty,
                row["BAKIYE"] == DBNull.Value ? 0m : Convert.ToDecimal(row["BAKIYE"], CultureInfo.InvariantCulture));
        }
        return result;
    }

    /// <summary>Pasif hesaplarda tutarın işareti ters çevrilir; bakiye yoksa "0" yazılır.</summary>
    private static string FormatAmount(decimal? bakiye, string hesapTipi, NumberFormatInfo numberFormat)
    {
        // A null balance means the account was absent that year, so "0" is written.
        if (bakiye is null) return "0";
        // The comparison ignores case, so "Pasif" also flips the sign. For example, a PASIF
        // balance of -1500 becomes 1500.
        var value = string.Equals(hesapTipi, "PASIF", StringComparison.OrdinalIgnoreCase) ? -bakiye.Value : bakiye.Value;
        // The "0.##" format keeps at most two decimals and drops trailing zeros: 100.50 becomes
        // "100.5" and 3 becomes "3".
        return value.ToString("0.##", numberFormat);
    }

    private sealed record BalanceRow(string HesapAdi, string HesapTipi, string BolumKodu, string GrupKodu, decimal Bakiye);
}
