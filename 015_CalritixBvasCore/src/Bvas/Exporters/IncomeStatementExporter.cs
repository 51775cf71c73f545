/*
 * Builds a three-year comparative income statement (N-2, N-1 and the current year N) from the
 * "gelir-tablosu" ERP query. LoadYearAsync queries each year separately and returns the rows keyed
 * by account code. GetDataAsync merges the codes of all three years, so an account seen in any
 * year gets one row. That row takes its name and group from the most recent year that has the
 * code, and 0 for any year without it. A blank group name falls back to the configured group
 * names, matched on the first two characters of the code.
 */
using System.Data;
using System.Globalization;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;

namespace Calritix.Bvas.Core.Bvas.Exporters;

public sealed class IncomeStatementExporter : IBvasTableExporter
{
    public string TableCode => "4.4";

    public string TableName => "Gelir Tablosu";

    public IncomeStatementExporter(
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
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Company();
        // Each year opens its own connector; an N-2 or N-1 year that cannot be connected, or any
        // year before 2000, contributes an empty set, giving zeros in its column. An unreachable
        // current year fails the table.
        var yearN2 = await LoadYearAsync(fiscalYear - 2, ct);
        var yearN1 = await LoadYearAsync(fiscalYear - 1, ct);
        var yearN0 = await LoadYearAsync(fiscalYear, ct, required: true);
        // Union removes duplicate codes across years. The result is sorted with the default string
        // comparer and sets the output row order.
        var allCodes = yearN2.Keys.Union(yearN1.Keys).Union(yearN0.Keys).OrderBy(k => k);

        var numberFormat = new NumberFormatInfo { NumberDecimalSeparator = settings.BvasDecimalSeparator, NumberGroupSeparator = string.Empty };
        // Settings entries with a blank code are ignored. Codes are trimmed and compared
        // case-insensitively; when a code is listed twice, the last entry's name wins.
        var groupNames = settings.IncomeStatementGroupNames
            .Where(g => !string.IsNullOrWhiteSpace(g.GrupKodu))
            .GroupBy(g => g.GrupKodu.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().GrupAdi, StringComparer.OrdinalIgnoreCase);
        var rows = new List<string[]>();
        foreach (var kodu in allCodes)
        {
            // The name and group come from the newest year containing the code: N first, then N-1,
            // then N-2.
            var latestRow = yearN0.GetValueOrDefault(kodu) ?? yearN1.GetValueOrDefault(kodu) ?? yearN2.GetValueOrDefault(kodu);
            if (latestRow is null) continue;
            var grupAdi = latestRow.GrupAdi;
            // Only used when the query gave no group name. For example, code "600.01" looks up
            // "60"; a one-character code gets no fallback.
            if (string.IsNullOrWhiteSpace(grupAdi) && kodu.Length >= 2 && groupNames.TryGetValue(kodu[..2], out var fallbackGroupName))
            {
                grupAdi = fallbackGroupName;
            }
            // A year without the code contributes 0, so an account that is new this year shows "0"
            // in both earlier columns.
            var amountN2 = yearN2.GetValueOrDefault(kodu)?.Tutar ?? 0m;
            var amountN1 = yearN1.GetValueOrDefault(kodu)?.Tutar ?? 0m;
            rows.Add([fiscalYear.ToString(), company.CompanyName, company.InstitutionCode,
                grupAdi, kodu, latestRow.HesapAdi,
                amountN2.ToString("0.##", numberFormat),
                amountN1.ToString("0.##", numberFormat),
                (yearN0.GetValueOrDefault(kodu)?.Tutar ?? 0m).ToString("0.##", numberFormat)]);
        }

        return new BvasTableData(Headers, rows);
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        var data = await GetDataAsync(fiscalYear, ct, donem);
        var settings = _settingsStore.Read();
        var fileName = "4.4_GelirTablosu.csv";
        var recordCount = await BvasCsvWriter.WriteAsync(
            Path.Combine(outputFolder, fileName), data.Headers, data.Rows, ct,
            settings.BvasIncludeHeaderRow);
        // Status is NoData when the writer reports zero records, and Success otherwise.
        return new BvasExportResult
        {
            TableCode = TableCode, TableName = TableName, FileName = fileName, RowCount = recordCount,
            Status = recordCount > 0 ? BvasSubmissionItemStatus.Success : BvasSubmissionItemStatus.NoData
        };
    }

    /// <summary>
    /// One account's data for a single year: its normalized name, its normalized group name and its
    /// amount.
    /// </summary>
    private sealed record IncomeRow(string HesapAdi, string GrupAdi, decimal Tutar);

    /// <summary>
    /// Years before 2000 return an empty map without connecting. The map's keys are account codes
    /// as returned by the query, without trimming.
    /// </summary>
    private async Task<Dictionary<string, IncomeRow>> LoadYearAsync(int year, CancellationToken ct, bool required = false)
    {
        var result = new Dictionary<string, IncomeRow>();
        if (year < 2000) return result;
        IErpConnector connector;
        // Only InvalidOperationException from connector creation is treated as "no data for this
        // year", and only for a year that is not required; query failures still propagate.
        try { connector = await _erpConnectorFactory.CreateAsync(_companyContext.CompanyId, year, ct); }
        catch (InvalidOperationException) when (!required) { return result; }
        var parameters = new Dictionary<string, object?> { ["yil"] = year };
        var table = await connector.ExecuteQueryAsync("gelir-tablosu", parameters, ct);
        foreach (DataRow row in table.Rows)
        {
            // A DBNull code becomes empty and is skipped with the other blank codes, so it never
            // forms a row.
            var kodu = Convert.ToString(row["HESAP_KODU"]) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(kodu))
            {
                // If the query returns the same code twice, the later row overwrites the earlier
                // one. A DBNull amount is stored as 0.
                result[kodu] = new IncomeRow(
                    AccountTextNormalizer.NormalizeName(Convert.ToString(row["HESAP_ADI"])) ?? string.Empty,
                    AccountTextNormalizer.NormalizeName(Convert.ToString(row["GRUP_ADI"])) ?? string.Empty,
                    row["TUTAR"] == DBNull.Value ? 0 : Convert.ToDecimal(row["TUTAR"], CultureInfo.InvariantCulture));
            }
        }
        return result;
    }

    private readonly IErpConnectorFactory _erpConnectorFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;
    /// <summary>
    /// Nine columns: three company fields, the group, code and name, then the amounts for N-2, N-1
    /// and N in that order.
    /// </summary>
    private static readonly string[] Headers =
    {
        "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "GELİR/GİDER GRUP ADI",
        "GELİR/GİDER HESAP KODU", "GELİR/GİDER ADI",
        "N-2 YILI (TL)", "N-1 YILI (TL)", "CARİ YIL (N) (TL)"
    };
}
