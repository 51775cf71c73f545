/*
 * Maintains the current company's running accounts and fills them in bulk from two sources.
 * Pulling from the ERP opens a connector for the company and the active fiscal year from the
 * settings store, maps each query row to an account, and hands the whole list to ReplaceAllAsync.
 * Excel import goes through an import source dialog that names both the file and the target
 * company. It parses the first sheet on a worker thread and writes nothing if any row fails
 * validation. The downloadable template writes TemplateHeaders into row 1 with one sample row
 * below, in the column order that ParseExcel reads.
 */
using System.Data;
using System.IO;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.Input;
using Syncfusion.XlsIO;

namespace Calritix.Bvas.Ui.ViewModels.Modules.MasterData;

public partial class RunningAccountsViewModel : CrudViewModel<RunningAccount>
{
    /// <summary>
    /// Column order is the contract with ParseExcel: column 1 is the account code, column 2 the
    /// full name, then tax id, bank branch, IBAN and tax office. Reordering here without changing
    /// the parser would mix up imported fields.
    /// </summary>
    private static readonly string[] TemplateHeaders =
        ["Hesap Kodu", "Ad Soyad", "TC/Vergi Kimlik No", "Banka Şube Adı", "IBAN", "Vergi Dairesi"];

    private readonly IRunningAccountRepository _runningAccountRepository;
    private readonly IRunningAccountEditDialogService _editDialogService;
    private readonly IErpConnectorFactory _erpConnectorFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly ICurrentCompanyContext _companyContext;
    private readonly IImportSourceDialogService _importSourceDialogService;

    protected override IDialogService DialogService => _dialogService;

    protected override IFileDialogService FileDialogService => _fileDialogService;

    public RunningAccountsViewModel(
        IRunningAccountRepository runningAccountRepository,
        IRunningAccountEditDialogService editDialogService,
        IErpConnectorFactory erpConnectorFactory,
        IApplicationSettingsStore settingsStore,
        IFileDialogService fileDialogService,
        IDialogService dialogService,
        ICurrentCompanyContext companyContext,
        IImportSourceDialogService importSourceDialogService)
    {
        _runningAccountRepository = runningAccountRepository;
        _editDialogService = editDialogService;
        _erpConnectorFactory = erpConnectorFactory;
        _settingsStore = settingsStore;
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        _companyContext = companyContext;
        _importSourceDialogService = importSourceDialogService;
        Title = "Cari Hesaplar";
        CanPullFromErp = true;
    }

    protected override async Task<IReadOnlyList<RunningAccount>> GetAllAsync()
        => await _runningAccountRepository.GetAllAsync(_companyContext.CompanyId);

    protected override async Task AddAsync(RunningAccount entity)
    {
        entity.CompanyId = _companyContext.CompanyId;
        await _runningAccountRepository.AddAsync(entity);
    }

    protected override async Task UpdateAsync(RunningAccount entity)
        => await _runningAccountRepository.UpdateAsync(entity);

    protected override async Task DeleteEntityAsync(RunningAccount entity)
        => await _runningAccountRepository.DeleteAsync(entity.Id);

    protected override Task<RunningAccount?> ShowEditDialogAsync(RunningAccount? existing)
        => _editDialogService.ShowAsync(existing);

    protected override string GetDeleteConfirmationMessage(RunningAccount entity)
        => $"'{entity.AccountCode} — {entity.FullName}' cari hesabı silinsin mi?";

    protected override int GetEntityId(RunningAccount entity) => entity.Id;

    [RelayCommand]
    private async Task PullFromErpAsync()
    {
        // IsBusy is set before the try so the finally clears it on every path, including the early
        // returns for empty results.
        IsBusy = true;
        BusyMessage = "ERP'den çekiliyor...";

        try
        {
            var settings = _settingsStore.Read();
            var connector = await _erpConnectorFactory.CreateAsync(_companyContext.CompanyId, settings.ActiveFiscalYear);

            // Each column name read below must exist in the returned table, because a missing
            // column makes the DataRow indexer throw. That exception ends up in the catch and the
            // error dialog.
            var dataTable = await connector.ExecuteQueryAsync("cari-hesaplar");
            if (dataTable.Rows.Count == 0)
            {
                Status = "ERP'de cari hesap bulunamadı (ATA_CARIHESAPLAR view'ı tanımlı değil veya boş olabilir).";
                return;
            }

            var items = new List<RunningAccount>();
            foreach (DataRow row in dataTable.Rows)
            {
                // Convert.ToString turns DBNull into an empty string, so null codes are skipped
                // here and null optional fields become empty.
                var accountCode = Convert.ToString(row["HESAPKODU"])?.Trim();
                if (string.IsNullOrWhiteSpace(accountCode))
                {
                    continue;
                }

                items.Add(new RunningAccount
                {
                    AccountCode = accountCode,
                    FullName = Convert.ToString(row["ADSOYAD"])?.Trim() ?? string.Empty,
                    TaxId = Convert.ToString(row["TCVERGINO"])?.Trim() ?? string.Empty,
                    BankBranchName = Convert.ToString(row["BANKASUBE"])?.Trim() ?? string.Empty,
                    Iban = Convert.ToString(row["IBAN"])?.Trim() ?? string.Empty,
                    TaxOffice = Convert.ToString(row["VERGIDAIRESI"])?.Trim() ?? string.Empty,
                });
            }

            // Reached when the query returned rows but every account code was blank; nothing is
            // written to the repository in that case.
            if (items.Count == 0)
            {
                Status = "ERP'de hesap kodu dolu cari hesap bulunamadı.";
                return;
            }

            // ReplaceAllAsync receives the full list only after every row was mapped, so an
            // exception while mapping leaves the repository untouched.
            await _runningAccountRepository.ReplaceAllAsync(_companyContext.CompanyId, items);
            await RefreshAsync();
            Status = $"{items.Count} cari hesap ERP'den çekildi.";
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("CALRITIX BVAS", "ERP'den çekilemedi: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DownloadTemplateAsync()
    {
        var filePath = _fileDialogService.SaveFile("Excel Dosyaları (*.xlsx)|*.xlsx", "CariHesaplarSablon.xlsx", "Cari Hesaplar Şablonu Kaydet");
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        try
        {
            // The workbook is built with Task.Run on a thread-pool thread. Exceptions from it,
            // such as a file that cannot be written, surface at the await and reach the catch.
            await Task.Run(() => BuildTemplateFile(filePath));
            Status = "Şablon oluşturuldu.";
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("CALRITIX BVAS", "Şablon oluşturulamadı: " + ex.Message);
        }
    }

    private static void BuildTemplateFile(string filePath)
    {
        using var excelEngine = new ExcelEngine();
        excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;

        var workbook = excelEngine.Excel.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Cari Hesaplar";

        for (var i = 0; i < TemplateHeaders.Length; i++)
        {
            sheet.Range[1, i + 1].Text = TemplateHeaders[i];
        }

        // Header row: bold, filled and bordered across exactly TemplateHeaders.Length columns.
        var headerRange = sheet.Range[1, 1, 1, TemplateHeaders.Length];
        headerRange.CellStyle.Font.Bold = true;
        headerRange.CellStyle.Color = System.Drawing.Color.FromArgb(0xDD, 0xEB, 0xF7);
        headerRange.CellStyle.Borders.LineStyle = ExcelLineStyle.Thin;

        // Row 2 is a sample entry in italics. ParseExcel starts at row 2, so if the user leaves it
        // in place it is imported like any other row.
        sheet.Range[2, 1].Text = "120.01.00045";
        sheet.Range[2, 2].Text = "Ahmet Yılmaz";
        sheet.Range[2, 3].Text = "12345678901";
        sheet.Range[2, 4].Text = "Merkez Şubesi";
        sheet.Range[2, 5].Text = "TR000000000000000000000000";
        sheet.Range[2, 6].Text = "Kızılay Vergi Dairesi";

        var templateRow = sheet.Range[2, 1, 2, TemplateHeaders.Length];
        templateRow.CellStyle.Font.Italic = true;

        // Freezing at A2 keeps the header row visible when scrolling. Autofit runs last so the
        // widths fit the text already written.
        sheet.Range["A2"].FreezePanes();
        sheet.UsedRange.AutofitColumns();

        workbook.SaveAs(filePath);
    }

    [RelayCommand]
    private async Task ImportFromExcelAsync()
    {
        // A null selection ends the command before IsBusy is set, so cancelling never shows the
        // busy state.
        var selection = await _importSourceDialogService.ShowAsync(
            "Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls", "Cari Hesaplar İçeri Al");
        if (selection is null)
        {
            return;
        }

        var filePath = selection.FilePath;
        IsBusy = true;
        BusyMessage = "İçeri aktarılıyor...";

        try
        {
            var (items, errors) = await Task.Run(() => ParseExcel(filePath));

            // Any invalid row cancels the whole import. The message gives the total count but
            // lists only the first ten errors; for example, 14 errors show 10 lines.
            if (errors.Count > 0)
            {
                await DialogService.ShowErrorAsync("CALRITIX BVAS",
                    $"İçeri aktarma iptal edildi, {errors.Count} satırda hata var:\n" + string.Join("\n", errors.Take(10)));
                return;
            }

            if (items.Count == 0)
            {
                Status = "Excel dosyasında aktarılacak satır bulunamadı.";
                return;
            }

            await _runningAccountRepository.ReplaceAllAsync(selection.CompanyId, items);

            // The list only shows the current company's accounts, so a refresh is needed only when
            // the import targeted that company.
            if (selection.CompanyId == _companyContext.CompanyId)
            {
                await RefreshAsync();
            }

            var targetDescription = string.IsNullOrWhiteSpace(selection.CompanyName)
                ? string.Empty
                : $" ('{selection.CompanyName}' şirketine)";
            Status = $"{items.Count} cari hesap{targetDescription} içeri aktarıldı.";
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("CALRITIX BVAS", "İçeri aktarma başarısız: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads only the first worksheet, from row 2 to UsedRange.LastRow, and returns the valid
    /// accounts and the per-row error texts together.
    /// </summary>
    private static (List<RunningAccount> Items, List<string> Errors) ParseExcel(string filePath)
    {
        using var excelEngine = new ExcelEngine();
        var workbook = excelEngine.Excel.Workbooks.Open(filePath);
        var sheet = workbook.Worksheets[0];

        var errors = new List<string>();
        var items = new List<RunningAccount>();

        var lastRow = sheet.UsedRange.LastRow;
        for (var row = 2; row <= lastRow; row++)
        {
            var accountCode = sheet.Range[row, 1].Text?.Trim();
            var fullName = sheet.Range[row, 2].Text?.Trim();

            // A row with both code and name blank counts as empty and is skipped silently. If only
            // one is blank, the row yields an error naming its sheet row; for example, code filled
            // and name blank on row 7 gives one error for row 7.
            if (string.IsNullOrWhiteSpace(accountCode) && string.IsNullOrWhiteSpace(fullName))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(accountCode))
            {
                errors.Add($"Satır {row}: Hesap Kodu boş olamaz.");
                continue;
            }

            if (string.IsNullOrWhiteSpace(fullName))
            {
                errors.Add($"Satır {row}: Ad Soyad boş olamaz.");
                continue;
            }

            items.Add(new RunningAccount
            {
                AccountCode = accountCode,
                FullName = fullName,
                TaxId = sheet.Range[row, 3].Text?.Trim() ?? string.Empty,
                BankBranchName = sheet.Range[row, 4].Text?.Trim() ?? string.Empty,
                Iban = sheet.Range[row, 5].Text?.Trim() ?? string.Empty,
                TaxOffice = sheet.Range[row, 6].Text?.Trim() ?? string.Empty,
            });
        }

        return (items, errors);
    }
}
