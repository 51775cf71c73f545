/*
 * Builds the final trial balance for a whole fiscal year from the "kesin-mizan" ERP query,
 * producing one CSV record per query row. GetDataAsync loads the settings and the current company,
 * runs the query with only the year, and adds company fields, a fixed year-end preparation date,
 * the account code and name, and four amounts formatted with the configured decimal separator. The
 * month argument is accepted for the shared exporter interface but plays no part here. ExportAsync
 * calls GetDataAsync and writes the result through BvasCsvWriter.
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

public sealed class FinalTrialBalanceExporter : IBvasTableExporter
{
    public string TableCode => "4.9";

    public string TableName => "Kesin Mizan";

    public FinalTrialBalanceExporter(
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
        // A missing company record falls back to a default Company rather than failing.
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Company();
        var connector = await _erpConnectorFactory.CreateAsync(_companyContext.CompanyId, fiscalYear, ct);
        // Only the year is sent; the trial balance covers the full fiscal year whatever month is
        // passed in.
        var parameters = new Dictionary<string, object?>
        {
            ["yil"] = fiscalYear
        };
        var table = await connector.ExecuteQueryAsync("kesin-mizan", parameters, ct);
        // Computed once and shared by every row: always 31 December of the fiscal year. For 2023
        // with "dd.MM.yyyy" this gives "31.12.2023".
        var editDate = new DateTime(fiscalYear, 12, 31).ToString(settings.BvasDateFormat, CultureInfo.InvariantCulture);
        var numberFormat = new NumberFormatInfo
        {
            NumberDecimalSeparator = settings.BvasDecimalSeparator,
            NumberGroupSeparator = string.Empty
        };
        var rows = new List<string[]>();
        foreach (DataRow row in table.Rows)
        {
            // Element order must match Headers. Both totals and both remaining balances go through
            // the same FormatDecimal rules.
            rows.Add(new[]
            {
                fiscalYear.ToString(),
                company.CompanyName,
                company.InstitutionCode,
                editDate,
                Convert.ToString(row["HESAP_KODU"])!,
                AccountTextNormalizer.NormalizeName(Convert.ToString(row["HS_ADI"]))!,
                FormatDecimal(row["BORC_TOPLAM"], numberFormat),
                FormatDecimal(row["ALACAK_TOPLAM"], numberFormat),
                FormatDecimal(row["BORC_KALAN"], numberFormat),
                FormatDecimal(row["ALACAK_KALAN"], numberFormat)
            });
        }

        return new BvasTableData(Headers, rows);
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        var data = await GetDataAsync(fiscalYear, ct, donem);
        var settings = _settingsStore.Read();
        var fileName = "4.9_KesinMizan.csv";
        var recordCount = await BvasCsvWriter.WriteAsync(
            Path.Combine(outputFolder, fileName),
            data.Headers,
            data.Rows,
            ct,
            settings.BvasIncludeHeaderRow);

        // Status is NoData when the writer reports zero records, and Success otherwise.
        return new BvasExportResult
        {
            TableCode = TableCode,
            TableName = TableName,
            FileName = fileName,
            RowCount = recordCount,
            Status = recordCount > 0 ? BvasSubmissionItemStatus.Success : BvasSubmissionItemStatus.NoData
        };
    }

    /// <summary>
    /// DBNull counts as 0. The "0.##" pattern rounds to two decimals and drops trailing zeros, so
    /// 250.00 is written as "250" and 99.999 as "100".
    /// </summary>
    private static string FormatDecimal(object value, NumberFormatInfo numberFormat)
    {
        var decimalValue = value == DBNull.Value ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        return decimalValue.ToString("0.##", numberFormat);
    }

    private readonly IErpConnectorFactory _erpConnectorFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;
    /// <summary>
    /// Column titles in output order; the per-row arrays in GetDataAsync follow this sequence.
    /// </summary>
    private static readonly string[] Headers =
    {
        "MALİ YIL",
        "ŞİRKET/KURULUŞ ADI",
        "KURUM KODU",
        "DÜZENLEME TARİHİ",
        "HESAP KODU",
        "HESAP ADI",
        "BORÇ TUTARI (TL)",
        "ALACAK TUTARI (TL)",
        "BORÇ KALANI (TL)",
        "ALACAK KALANI (TL)"
    };
}
