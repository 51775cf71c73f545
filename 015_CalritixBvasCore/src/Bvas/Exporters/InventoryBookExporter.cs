/*
 * Writes the inventory book table (code 4.7) from manually entered records instead of ERP data.
 * ExportAsync loads all entries of the current company, keeps those of the requested fiscal year
 * in RecordDate order, and maps each to seventeen cells. Company columns come first and entry
 * fields follow. The CSV is written with the header choice from settings.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Core.Bvas.Exporters;

/// <summary>
/// Envanter Defteri (4.7) — manuel girişli tablo.
/// </summary>
public sealed class InventoryBookExporter : IBvasTableExporter
{
    private readonly IInventoryBookEntryRepository _inventoryRepository;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public string TableCode => "4.7";
    public string TableName => "Envanter Defteri";

    public InventoryBookExporter(
        IInventoryBookEntryRepository inventoryRepository,
        IApplicationSettingsStore settingsStore,
        ICompanyRepository companyRepository,
        ICurrentCompanyContext companyContext)
    {
        _inventoryRepository = inventoryRepository;
        _settingsStore = settingsStore;
        _companyRepository = companyRepository;
        _companyContext = companyContext;
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        var settings = _settingsStore.Read();
        // An unknown company id falls back to a new Company, so the five company cells take its
        // defaults.
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Company();
        // The repository returns every entry of the company, so the year filter and date ordering
        // happen here in memory.
        var entries = (await _inventoryRepository.GetAllAsync(_companyContext.CompanyId, ct))
            .Where(e => e.FiscalYear == fiscalYear)
            .OrderBy(e => e.RecordDate)
            .ToList();

        var numberFormat = new System.Globalization.NumberFormatInfo
        {
            NumberDecimalSeparator = settings.BvasDecimalSeparator,
            NumberGroupSeparator = string.Empty
        };

        // Seventeen titles whose order must match the cells built per entry below.
        var headers = new[]
        {
            "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "MUHASEBE BİRİMİ ADI", "MUHASEBE BİRİMİ KODU",
            "DÜZENLEME TARİHİ", "HESAP ADI", "HESAP KODU", "HESAP AYRINTI KODU 1", "HESAP AYRINTI KODU 2",
            "HESAP AYRINTI KODU 3", "HESAP AYRINTI KODU 4", "ENVANTERİN CİNSİ", "ENVANTER MİKTARI",
            "BİRİM FİYATI (TL)", "TUTARI (TL)", "AÇIKLAMA"
        };

        // Select is lazy, so cells are built while the writer enumerates them. Quantity, unit
        // price and amount use "0.##" with the configured separator, so 3.50 prints "3,5" with a
        // comma setting.
        var rows = entries.Select(e => new[]
        {
            fiscalYear.ToString(), company.CompanyName, company.InstitutionCode, company.AccountingUnitName, company.AccountingUnitCode,
            e.RecordDate.ToString(settings.BvasDateFormat, System.Globalization.CultureInfo.InvariantCulture), e.AccountName, e.AccountCode,
            e.AccountDetailCode1, e.AccountDetailCode2, e.AccountDetailCode3, e.AccountDetailCode4, e.ItemType,
            e.Quantity.ToString("0.##", numberFormat), e.UnitPrice.ToString("0.##", numberFormat), e.Amount.ToString("0.##", numberFormat), e.Notes
        });

        var count = await BvasCsvWriter.WriteAsync(
            Path.Combine(outputFolder, "4.7_EnvanterDefteri.csv"), headers, rows, ct, settings.BvasIncludeHeaderRow);

        // The file name repeats the literal passed to the writer above; change both together. An
        // empty year gives NoData when the writer returns zero.
        return new BvasExportResult { TableCode = TableCode, TableName = TableName, FileName = "4.7_EnvanterDefteri.csv", RowCount = count, Status = count > 0 ? BvasSubmissionItemStatus.Success : BvasSubmissionItemStatus.NoData };
    }
}
