/*
 * Builds table 4.2 from the bank accounts stored for the current company, not from the ERP.
 * ExportAsync loads all of the company's accounts and keeps those whose FiscalYears contain the
 * requested year. It sorts them by bank and then branch name and writes one row per account. Each
 * row starts with the company and accounting unit identity columns. Whether a header line is
 * written follows BvasIncludeHeaderRow, and donem is not used.
 */
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Core.Bvas.Exporters;

/// <summary>Tablo 4.2 — Banka Hesapları Bilgi Formu. SQL GEREKMEZ (BVAS_AYARLAR_EKRANI_v1.md §9) — veri Banka Hesapları
/// ekranından çekilir; yalnızca mali yılı seçili hesaplar yazılır.</summary>
public sealed class BankAccountsInfoFormExporter : IBvasTableExporter
{
    private readonly IBankAccountRepository _bankAccountRepository;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public string TableCode => "4.2";
    public string TableName => "Banka Hesapları Bilgi Formu";

    public BankAccountsInfoFormExporter(
        IBankAccountRepository bankAccountRepository,
        IApplicationSettingsStore settingsStore,
        ICompanyRepository companyRepository,
        ICurrentCompanyContext companyContext)
    {
        _bankAccountRepository = bankAccountRepository;
        _settingsStore = settingsStore;
        _companyRepository = companyRepository;
        _companyContext = companyContext;
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        var settings = _settingsStore.Read();
        // A missing company falls back to a default Company, so rows are still written with its
        // empty identity values.
        var company = await _companyRepository.GetByIdAsync(_companyContext.CompanyId, ct) ?? new Entities.Company();
        // Accounts with a null FiscalYears list are excluded. An account tagged with several years
        // appears in the export of each of those years.
        var accounts = (await _bankAccountRepository.GetAllAsync(_companyContext.CompanyId))
            .Where(a => a.FiscalYears is not null && a.FiscalYears.Contains(fiscalYear))
            .OrderBy(a => a.BankName)
            .ThenBy(a => a.BranchName)
            .ToList();

        var headers = new[]
        {
            "MALİ YIL", "ŞİRKET/KURULUŞ ADI", "KURUM KODU", "MUHASEBE BİRİMİ ADI", "MUHASEBE BİRİMİ KODU",
            "BANKA ADI", "ŞUBE ADI", "BANKA HESAP NUMARASI (IBAN)"
        };
        // Select is deferred, so the rows are produced only when BvasCsvWriter enumerates them.
        // The eight cells follow the header order above.
        var rows = accounts.Select(a => new[]
        {
            fiscalYear.ToString(), company.CompanyName, company.InstitutionCode, company.AccountingUnitName, company.AccountingUnitCode,
            a.BankName, a.BranchName, a.Iban
        });

        const string fileName = "4.2_BankaHesaplariBilgiFormu.csv";
        // The count returned by the writer drives the status below, so an empty filtered list
        // produces a file but is reported as NoData.
        var rowCount = await BvasCsvWriter.WriteAsync(Path.Combine(outputFolder, fileName), headers, rows, ct, settings.BvasIncludeHeaderRow);
        // When no account is selected for this fiscal year, the result is NoData instead of
        // Success.
        return new BvasExportResult
        {
            TableCode = TableCode,
            TableName = TableName,
            FileName = fileName,
            RowCount = rowCount,
            Status = rowCount > 0 ? Entities.BvasSubmissionItemStatus.Success : Entities.BvasSubmissionItemStatus.NoData
        };
    }
}
