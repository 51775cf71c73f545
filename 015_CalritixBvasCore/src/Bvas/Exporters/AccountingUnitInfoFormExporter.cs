/*
 * Builds table 4.1 as a one-row CSV from the current company's stored record, without querying the
 * ERP. ExportAsync reads the application settings and loads the company by the context's
 * CompanyId. It then pairs a fixed header array with a single value array in the same column order
 * and passes both to BvasCsvWriter. The writer creates the file in the output folder and returns
 * the row count. The donem argument is accepted for the interface but not used.
 */
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Core.Bvas.Exporters;

/// <summary>Tablo 4.1 — Muhasebe Birimi Bilgi Formu. SQL GEREKMEZ (BVAS_FORMATLAR_v3.md §2.3.1) — veri ERP'den değil Şirketler ekranından.</summary>
public sealed class AccountingUnitInfoFormExporter : IBvasTableExporter
{
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public string TableCode => "4.1";
    public string TableName => "Muhasebe Birimi Bilgi Formu";

    public AccountingUnitInfoFormExporter(
        IApplicationSettingsStore settingsStore,
        ICompanyRepository companyRepository,
        ICurrentCompanyContext companyContext)
    {
        _settingsStore = settingsStore;
        _companyRepository = companyRepository;
        _companyContext = companyContext;
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        var settings = _settingsStore.Read();
        // If no company matches the context's id, a default Company instance fills the row, so the
        // file still gets all eight columns rather than failing.
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Entities.Company();

        var headers = new[]
        {
            "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "MUHASEBE BİRİMİ ADI", "MUHASEBE BİRİMİ KODU",
            "MUHASEBE YETKİLİSİNİN ADI SOYADI", "MUHASEBE YETKİLİSİNİN UNVANI", "MUHASEBE YETKİLİSİNİN ELEKTRONİK POSTA ADRESİ"
        };
        // Each value must sit at the same index as its header. Adding or reordering a column needs
        // the same change in both arrays.
        var values = new[]
        {
            fiscalYear.ToString(), company.CompanyName, company.InstitutionCode, company.AccountingUnitName, company.AccountingUnitCode,
            company.OfficerFullName, company.OfficerTitle, company.OfficerEmail
        };

        const string fileName = "4.1_MuhasebeBirimiBilgiFormu.csv";
        // The single value array is wrapped in a collection so the writer receives exactly one
        // row. BvasIncludeHeaderRow decides whether the header line is also written.
        var rowCount = await BvasCsvWriter.WriteAsync(Path.Combine(outputFolder, fileName), headers, [values], ct, settings.BvasIncludeHeaderRow);
        // Status is always Success, even when the company was not found. Tables 4.2 and 4.3 report
        // NoData when they have zero rows.
        return new BvasExportResult
        {
            TableCode = TableCode,
            TableName = TableName,
            FileName = fileName,
            RowCount = rowCount,
            Status = Entities.BvasSubmissionItemStatus.Success
        };
    }
}
