/*
 * Produces the quarterly interim trial balance table (code 4.8) from ERP data. GetDataAsync checks
 * the quarter number and reads the settings and the current company. It runs the connector's
 * "gecici-mizan" query with the year and quarter, then turns each returned row into ten text cells
 * dated at the quarter's last day. ExportAsync calls GetDataAsync, returns an Error result instead
 * of throwing on ArgumentException, and writes the rows to a CSV whose name carries the quarter.
 * All amounts pass through FormatDecimal, which uses the decimal separator from settings.
 */
using System.Data;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Core.Bvas.Exporters;

/// <summary>
/// Geçici Mizan (4.8) — dönemsel hareket toplamları ve kalanlar.
/// </summary>
public sealed class InterimTrialBalanceExporter : IBvasTableExporter
{
    /// <summary>
    /// The company context supplies the CompanyId used both for the company lookup and for building
    /// the ERP connector.
    /// </summary>
    private readonly IErpConnectorFactory _erpConnectorFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public string TableCode => "4.8";
    public string TableName => "Geçici Mizan";

    public InterimTrialBalanceExporter(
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

    /// <summary>
    /// Column titles in the same order as the ten cells built per row in GetDataAsync; changing one
    /// order without the other shifts values under the wrong titles.
    /// </summary>
    private static readonly string[] Headers =
    {
        "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "DÜZENLEME TARİHİ",
        "HESAP KODU", "HESAP ADI", "BORÇ TUTARI (TL)", "ALACAK TUTARI (TL)",
        "BORÇ KALANI (TL)", "ALACAK KALANI (TL)"
    };

    public async Task<BvasTableData> GetDataAsync(int fiscalYear, CancellationToken ct = default, int? donem = null)
    {
        // Only quarters 1 to 4 pass; null or out-of-range values throw, and ExportAsync reports
        // that as an Error result.
        if (donem is null || donem < 1 || donem > 4)
        {
            throw new ArgumentException("Geçici Mizan için 1-4 arası bir dönem seçilmedi.", nameof(donem));
        }

        var settings = _settingsStore.Read();
        // An unknown company id falls back to a new Company, so the company cells take that
        // object's defaults instead of failing.
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Company();

        // The connector is built per company and fiscal year, and the query below gets the same
        // year again as its "yil" parameter.
        var erp = await _erpConnectorFactory.CreateAsync(_companyContext.CompanyId, fiscalYear, ct);
        var parameters = new Dictionary<string, object>
        {
            ["yil"] = fiscalYear,
            ["donem"] = donem.Value
        };
        var data = await erp.ExecuteQueryAsync("gecici-mizan", parameters, ct);

        // The quarter end month is quarter × 3 and the day is that month's last; for example
        // quarter 2 of 2024 gives 30 June 2024, and quarter 4 gives 31 December.
        var periodEndMonth = donem.Value * 3;
        var periodEnd = new DateTime(fiscalYear, periodEndMonth, DateTime.DaysInMonth(fiscalYear, periodEndMonth));
        // Invariant culture keeps digits and any month names independent of the machine culture;
        // only the pattern comes from settings.
        var periodEndText = periodEnd.ToString(settings.BvasDateFormat, System.Globalization.CultureInfo.InvariantCulture);

        // Only the decimal separator comes from settings, and the group separator is blanked, so
        // 1234.5 prints as "1234,5" when the setting is a comma.
        var numberFormat = new System.Globalization.NumberFormatInfo
        {
            NumberDecimalSeparator = settings.BvasDecimalSeparator,
            NumberGroupSeparator = string.Empty
        };

        var rows = new List<string[]>();
        foreach (DataRow row in data.Rows)
        {
            // Cell order must match Headers. A column name the query result lacks makes the
            // DataRow indexer throw ArgumentException, which ExportAsync turns into an Error
            // result. Convert.ToString turns DBNull into an empty string.
            rows.Add(new[]
            {
                fiscalYear.ToString(),
                company.CompanyName,
                company.InstitutionCode,
                periodEndText,
                Convert.ToString(row["HESAP_KODU"]) ?? string.Empty,
                AccountTextNormalizer.NormalizeName(Convert.ToString(row["HS_ADI"]) ?? string.Empty),
                FormatDecimal(row["BORC_TOPLAM"], numberFormat),
                FormatDecimal(row["ALACAK_TOPLAM"], numberFormat),
                FormatDecimal(row["BORC_KALAN"], numberFormat),
                FormatDecimal(row["ALACAK_KALAN"], numberFormat)
            });
        }

        return new BvasTableData(Headers, rows);
    }

    /// <summary>
    /// Rejected input yields an Error result with no file. Otherwise the file is written, even when
    /// it has no rows.
    /// </summary>
    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        BvasTableData data;
        try
        {
            data = await GetDataAsync(fiscalYear, ct, donem);
        }
        catch (ArgumentException exception)
        {
            // The exception message becomes ErrorMessage; FileName stays empty because nothing was
            // written.
            return new BvasExportResult
            {
                TableCode = TableCode,
                TableName = TableName,
                FileName = string.Empty,
                RowCount = 0,
                Status = BvasSubmissionItemStatus.Error,
                ErrorMessage = exception.Message
            };
        }

        // Geçici Mizan her dönem için ayrı oluşturulduğundan
        // dosya adı her zaman dönem numarasını da içerir.
        var settings = _settingsStore.Read();
        // donem is non-null here because GetDataAsync rejected null; quarter 3 gives
        // "4.8_GeciciMizan_D3.csv".
        var fileName = $"4.8_GeciciMizan_D{donem}.csv";
        // The settings decide whether a header row goes first; the writer returns the count used
        // for the status.
        var count = await BvasCsvWriter.WriteAsync(
            Path.Combine(outputFolder, fileName), data.Headers, data.Rows, ct, settings.BvasIncludeHeaderRow);
        // Status is Success when the writer reports more than zero, otherwise NoData.
        return new BvasExportResult { TableCode = TableCode, TableName = TableName, FileName = fileName, RowCount = count, Status = count > 0 ? BvasSubmissionItemStatus.Success : BvasSubmissionItemStatus.NoData };
    }

    /// <summary>
    /// DBNull becomes 0, which prints as "0". Other values are converted with invariant culture.
    /// "0.##" keeps at most two decimals and drops trailing zeros, so 2.50 prints "2.5" or "2,5"
    /// and 7.00 prints "7".
    /// </summary>
    private static string FormatDecimal(object value, System.Globalization.NumberFormatInfo numberFormat)
    {
        var number = value == DBNull.Value ? 0m : Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        return number.ToString("0.##", numberFormat);
    }
}
