/*
 * Builds the combined journal table for one month of a fiscal year by running the
 * "birlestirilmis-veriler" ERP query and turning each returned row into one CSV record.
 * GetDataAsync checks the month, then loads the settings, the current company and a lookup of
 * running accounts keyed by account code. It maps every query row to 19 string columns in the same
 * order as Headers, repeating the company fields on each row. Related-party details come from the
 * running account when the trimmed account code matches one. ExportAsync calls GetDataAsync and
 * passes the headers and rows to BvasCsvWriter.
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

public sealed class CombinedJournalExporter : IBvasTableExporter
{
    public string TableCode => "4.6";

    public string TableName => "Birleştirilmiş Veriler Defteri";

    public CombinedJournalExporter(
        IErpConnectorFactory erpConnectorFactory,
        IApplicationSettingsStore settingsStore,
        IRunningAccountRepository runningAccountRepository,
        ICompanyRepository companyRepository,
        ICurrentCompanyContext companyContext)
    {
        _erpConnectorFactory = erpConnectorFactory;
        _settingsStore = settingsStore;
        _runningAccountRepository = runningAccountRepository;
        _companyRepository = companyRepository;
        _companyContext = companyContext;
    }

    public async Task<BvasTableData> GetDataAsync(int fiscalYear, CancellationToken ct = default, int? donem = null)
    {
        // The month is optional in the signature but required here: null, 0 or 13 all throw before
        // any settings, company or ERP access happens.
        if (donem is null or < 1 or > 12)
        {
            throw new ArgumentException("Birleştirilmiş Veriler Defteri (4.6) için Ay (1-12) seçimi zorunludur.", nameof(donem));
        }

        var settings = _settingsStore.Read();
        // An unknown company id does not fail the export; the company columns then hold whatever a
        // default-constructed Company carries.
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Company();
        // The connector is created for the requested fiscal year, and the query is scoped by both
        // "yil" and "donem".
        var connector = await _erpConnectorFactory.CreateAsync(_companyContext.CompanyId, fiscalYear, ct);
        var parameters = new Dictionary<string, object?>
        {
            ["yil"] = fiscalYear,
            ["donem"] = donem.Value
        };
        var table = await connector.ExecuteQueryAsync("birlestirilmis-veriler", parameters, ct);
        // Fetched once per call and reused for every row; it is matched below by the trimmed
        // account code.
        var runningAccounts = await _runningAccountRepository.GetLookupByAccountCodeAsync(_companyContext.CompanyId, ct);
        // Amounts use the configured decimal separator and no digit grouping. With "," as the
        // separator, 1234.5 is written as "1234,5".
        var numberFormat = new NumberFormatInfo
        {
            NumberDecimalSeparator = settings.BvasDecimalSeparator,
            NumberGroupSeparator = string.Empty
        };
        var rows = new List<string[]>();
        foreach (DataRow row in table.Rows)
        {
            var hesapKodu = Convert.ToString(row["HESAPKODU"]);
            // Only the lookup key is trimmed; the account-code column keeps the value exactly as
            // the query returned it.
            var runningAccount = hesapKodu is not null && runningAccounts.TryGetValue(hesapKodu.Trim(), out var value)
                ? value
                : null;
            // Element order must match Headers. Each related-party field falls back to its own
            // query column separately, so a matched running account with a null IBAN still takes
            // BANKAHESAPIBAN from the row.
            rows.Add(new[]
            {
                fiscalYear.ToString(),
                company.CompanyName,
                company.InstitutionCode,
                company.TaxId,
                company.AccountingUnitName,
                company.AccountingUnitCode,
                FormatDate(row["YEVMIYETARIHI"], settings.BvasDateFormat),
                Convert.ToString(row["YEVMIYEMADDENO"])!,
                AccountTextNormalizer.NormalizeName(Convert.ToString(row["HESAPADI"]))!,
                hesapKodu!,
                FormatDecimal(row["BORC"], numberFormat),
                FormatDecimal(row["ALACAK"], numberFormat),
                runningAccount?.FullName ?? Convert.ToString(row["ILGILI"])!,
                runningAccount?.TaxId ?? Convert.ToString(row["ILGILITC"])!,
                runningAccount?.BankBranchName ?? Convert.ToString(row["ILGILIBANKASUBE"])!,
                runningAccount?.Iban ?? Convert.ToString(row["BANKAHESAPIBAN"])!,
                runningAccount?.TaxOffice ?? Convert.ToString(row["ILGILIVERGIDAIRESI"])!,
                Convert.ToString(row["ACIKLAMA"])!,
                Convert.ToString(row["FISTIP"])!
            });
        }

        return new BvasTableData(Headers, rows);
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        var data = await GetDataAsync(fiscalYear, ct, donem);
        var settings = _settingsStore.Read();
        // The name does not include the month, so exports for different months of the same folder
        // target the same path.
        var fileName = "4.6_BirlestirilmisVerilerDefteri.csv";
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
    /// A DBNull date becomes null. A DateTime is formatted with the invariant culture. Any other
    /// value is parsed with the invariant culture and reformatted, so "2024-03-15" becomes
    /// "15.03.2024" under "dd.MM.yyyy". Text that does not parse is returned unchanged.
    /// </summary>
    private static string? FormatDate(object value, string dateFormat)
    {
        if (value == DBNull.Value)
        {
            return null;
        }

        if (value is DateTime dateValue)
        {
            return dateValue.ToString(dateFormat, CultureInfo.InvariantCulture);
        }

        return DateTime.TryParse(Convert.ToString(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString(dateFormat, CultureInfo.InvariantCulture)
            : Convert.ToString(value);
    }

    /// <summary>
    /// DBNull counts as 0 and is written as "0". The "0.##" pattern keeps at most two decimals and
    /// drops trailing zeros, so 10.50 becomes "10,5" and 1234.567 becomes "1234,57" with a ","
    /// separator.
    /// </summary>
    private static string FormatDecimal(object value, NumberFormatInfo numberFormat)
    {
        var decimalValue = value == DBNull.Value ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        return decimalValue.ToString("0.##", numberFormat);
    }

    private readonly IErpConnectorFactory _erpConnectorFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IRunningAccountRepository _runningAccountRepository;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;
    /// <summary>
    /// Column titles in output order; each row built in GetDataAsync must list its values in
    /// exactly this order.
    /// </summary>
    private static readonly string[] Headers =
    {
        "MALİ YIL",
        "ŞİRKET/KURULUŞ ADI",
        "KURUM KODU",
        "VERGİ KİMLİK NO",
        "MUHASEBE BİRİMİ ADI",
        "MUHASEBE BİRİMİ KODU",
        "YEVMİYE TARİHİ",
        "YEVMİYE NUMARASI",
        "HESAP ADI",
        "HESAP KODU",
        "BORÇ (TL)",
        "ALACAK (TL)",
        "İLGİLİNİN ADI, SOYADI",
        "İLGİLİNİN T.C./ VERGİ KİMLİK NO",
        "İLGİLİNİN BANKA ŞUBE ADI",
        "İLGİLİNİN BANKA HESAP NUMARASI (IBAN)",
        "İLGİLİNİN BAĞLI OLDUĞU VERGİ DAİRESİ",
        "AÇIKLAMA VE EKLER (BELGE DÜZENLEME NEDENİ)",
        "İŞLEM TİPİ"
    };
}
