/*
 * Writes the institutional information table as a CSV with exactly one data row, holding the
 * current company's identity fields: name, institution code, tax id, DETSİS number and KEP
 * address. It reads only the settings and the company repository, with no ERP query. A missing
 * company falls back to a default Company. The fiscal year is written as the first value, and the
 * month argument is not used.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;

namespace Calritix.Bvas.Core.Bvas.Exporters;

public sealed class InstitutionalInfoTableExporter : IBvasTableExporter
{
    public string TableCode => "4.10";

    public string TableName => "Kurumsal Bilgiler Tablosu";

    public InstitutionalInfoTableExporter(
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
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Company();
        // Header order must match the values array below one for one.
        var headers = new[]
        {
            "MALİ YIL",
            "ŞİRKET/KURULUŞ ADI",
            "KURUM KODU",
            "VERGİ KİMLİK NO",
            "DETSİS NO",
            "KEP ADRESİ"
        };
        var values = new[]
        {
            fiscalYear.ToString(),
            company.CompanyName,
            company.InstitutionCode,
            company.TaxId,
            company.DetsisNo,
            company.KepAddress
        };
        var fileName = "4.10_KurumsalBilgilerTablosu.csv";
        // The single row is wrapped in an array because the writer takes a sequence of rows.
        var recordCount = await BvasCsvWriter.WriteAsync(
            Path.Combine(outputFolder, fileName),
            headers,
            new[] { values },
            ct,
            settings.BvasIncludeHeaderRow);

        // Status is reported as Success whatever count the writer returns, unlike the other
        // exporters, which report NoData when the count is zero.
        return new BvasExportResult
        {
            TableCode = TableCode,
            TableName = TableName,
            FileName = fileName,
            RowCount = recordCount,
            Status = BvasSubmissionItemStatus.Success
        };
    }

    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;
}
