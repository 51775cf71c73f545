/*
 * A screen model for the current company's account records, built on the shared CRUD base class,
 * which handles listing, editing and deleting through the repository and edit dialog overrides
 * below. It adds three bulk paths that each end in ReplaceAllAsync: pulling the "cari-hesaplar"
 * query from the ERP connector, importing the first sheet of an Excel file, and a downloadable
 * template whose column order is the one ParseExcel reads. Long work sets IsBusy and resets it in
 * a finally block, so early returns inside try also clear it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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
using DrawingColor = System.Drawing.Color;

namespace Calritix.Bvas.Ui.ViewModels.Modules.MasterData;

public partial class CariHesaplarViewModel : CrudViewModel<CariHesap>
{
    /// <summary>
    /// Every repository call is scoped by a company id, taken from _companyContext except on
    /// import, where the user picks the target company.
    /// </summary>
    private readonly ICariHesapRepository _cariHesapRepository;
    private readonly ICariHesapEditDialogService _editDialogService;
    private readonly IErpConnectorFactory _erpConnectorFactory;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly ICurrentCompanyContext _companyContext;
    private readonly IImportSourceDialogService _importSourceDialogService;
    /// <summary>
    /// Column order matters: BuildTemplateFile writes these headers into columns 1 to 6, and
    /// ParseExcel reads cells by the same positions, not by header text.
    /// </summary>
    private static readonly string[] TemplateHeaders = { "Hesap Kodu", "Ad Soyad", "TC/Vergi Kimlik No", "Banka Şube Adı", "IBAN", "Vergi Dairesi" };

    protected override IDialogService DialogService => _dialogService;

    protected override IFileDialogService FileDialogService => _fileDialogService;

    public CariHesaplarViewModel(
        ICariHesapRepository cariHesapRepository,
        ICariHesapEditDialogService editDialogService,
        IErpConnectorFactory erpConnectorFactory,
        IApplicationSettingsStore settingsStore,
        IFileDialogService fileDialogService,
        IDialogService dialogService,
        ICurrentCompanyContext companyContext,
        IImportSourceDialogService importSourceDialogService)
    {
        _cariHesapRepository = cariHesapRepository;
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

    protected override async Task<IReadOnlyList<CariHesap>> GetAllAsync()
        => await _cariHesapRepository.GetAllAsync(_companyContext.CompanyId);

    protected override async Task AddAsync(CariHesap entity)
    {
        // Stamps the current company before saving, so a new record created from the dialog lands
        // in the company the grid is showing.
        entity.CompanyId = _companyContext.CompanyId;
        await _cariHesapRepository.AddAsync(entity);
    }

    protected override async Task UpdateAsync(CariHesap entity) => await _cariHesapRepository.UpdateAsync(entity);

    protected override async Task DeleteEntityAsync(CariHesap entity) => await _cariHesapRepository.DeleteAsync(entity.Id);

    protected override Task<CariHesap?> ShowEditDialogAsync(CariHesap? existing)
        => _editDialogService.ShowAsync(existing);

    protected override string GetDeleteConfirmationMessage(CariHesap entity)
        => $"'{entity.HesapKodu} — {entity.AdSoyad}' cari hesabı silinsin mi?";

    protected override int GetEntityId(CariHesap entity) => entity.Id;

    [RelayCommand]
    private async Task PullFromErpAsync()
    {
        // BusyMessage is set right after IsBusy so the busy display shows the ERP text for this
        // operation.
        IsBusy = true;
        BusyMessage = "ERP'den çekiliyor...";

        try
        {
            var settings = _settingsStore.Read();
            // The connector depends on both the company and the fiscal year stored in application
            // settings, so changing the active year changes which ERP data is read.
            var connector = await _erpConnectorFactory.CreateAsync(_companyContext.CompanyId, settings.ActiveFiscalYear);
            var queryName = "cari-hesaplar";

            var erpRows = await connector.ExecuteQueryAsync(queryName);

            // With no rows the method stops before ReplaceAllAsync, so the stored list is left as
            // it was.
            if (erpRows.Rows.Count == 0)
            {
                Status = "ERP'de cari hesap bulunamadı (ATA_CARIHESAPLAR view'ı tanımlı değil veya boş olabilir).";
                return;
            }

            var items = new List<CariHesap>();
            foreach (DataRow row in erpRows.Rows)
            {
                // Rows whose code is null, empty or whitespace are skipped. The other columns are
                // trimmed and fall back to an empty string, so the entity never holds null text.
                var code = Convert.ToString(row["HESAPKODU"])?.Trim();
                if (string.IsNullOrWhiteSpace(code))
                {
                    continue;
                }

                items.Add(new CariHesap
                {
                    HesapKodu = code,
                    AdSoyad = Convert.ToString(row["ADSOYAD"])?.Trim() ?? string.Empty,
                    TcVergiKimlikNo = Convert.ToString(row["TCVERGINO"])?.Trim() ?? string.Empty,
                    BankaSubeAdi = Convert.ToString(row["BANKASUBE"])?.Trim() ?? string.Empty,
                    Iban = Convert.ToString(row["IBAN"])?.Trim() ?? string.Empty,
                    VergiDairesi = Convert.ToString(row["VERGIDAIRESI"])?.Trim() ?? string.Empty
                });
            }

            // Refresh comes after the replace so the grid reloads from the repository rather than
            // from the local items list.
            await _cariHesapRepository.ReplaceAllAsync(_companyContext.CompanyId, items);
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
        // SaveFile returns null or empty when the user cancels, and in that case nothing is
        // written.
        var filePath = _fileDialogService.SaveFile(
            "Excel Dosyaları (*.xlsx)|*.xlsx",
            "CariHesaplarSablon.xlsx",
            "Cari Hesaplar Şablonu Kaydet");
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        try
        {
            // Workbook creation runs on a worker thread so the UI stays responsive. Any exception
            // is rethrown at the await and shown in a dialog.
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
        using var engine = new ExcelEngine();
        engine.Excel.DefaultVersion = ExcelVersion.Xlsx;

        IWorkbook workbook = engine.Excel.Workbooks.Create(1);
        IWorksheet sheet = workbook.Worksheets[0];
        sheet.Name = "Cari Hesaplar";

        for (var i = 0; i < TemplateHeaders.Length; i++)
        {
            sheet.Range[1, i + 1].Text = TemplateHeaders[i];
        }

        IRange headerRange = sheet.Range[1, 1, 1, TemplateHeaders.Length];
        headerRange.CellStyle.Font.Bold = true;
        headerRange.CellStyle.Color = DrawingColor.FromArgb(221, 235, 247);
        headerRange.CellStyle.Borders.LineStyle = ExcelLineStyle.Thin;

        // Row 2 holds an italic sample record. ParseExcel starts reading at row 2, so if the user
        // leaves this row in place it is imported as a real record.
        sheet.Range[2, 1].Text = "120.01.00045";
        sheet.Range[2, 2].Text = "Ahmet Yılmaz";
        sheet.Range[2, 3].Text = "12345678901";
        sheet.Range[2, 4].Text = "Merkez Şubesi";
        sheet.Range[2, 5].Text = "TR000000000000000000000000";
        sheet.Range[2, 6].Text = "Kızılay Vergi Dairesi";
        sheet.Range[2, 1, 2, TemplateHeaders.Length].CellStyle.Font.Italic = true;

        // Freezing at A2 keeps the header row visible while scrolling.
        sheet.Range["A2"].FreezePanes();
        sheet.UsedRange.AutofitColumns();

        workbook.SaveAs(filePath);
    }

    [RelayCommand]
    private async Task ImportFromExcelAsync()
    {
        var selection = await _importSourceDialogService.ShowAsync(
            "Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls",
            "Cari Hesaplar İçeri Al");
        if (selection is null)
        {
            return;
        }

        var filePath = selection.FilePath;
        IsBusy = true;
        BusyMessage = "İçeri aktarılıyor...";

        try
        {
            // Parsing runs off the UI thread and collects all row errors instead of stopping at
            // the first one.
            var (items, errors) = await Task.Run(() => ParseExcel(filePath));

            // Import is all-or-nothing: one bad row cancels the whole import. Only the first ten
            // messages are shown. For example, with 15 bad rows the dialog reports 15 and lists
            // 10.
            if (errors.Count > 0)
            {
                await DialogService.ShowErrorAsync("CALRITIX BVAS",
                    $"İçeri aktarma iptal edildi, {errors.Count} satırda hata var:\n{string.Join("\n", errors.Take(10))}");
                return;
            }

            if (items.Count == 0)
            {
                Status = "Excel dosyasında aktarılacak satır bulunamadı.";
                return;
            }

            await _cariHesapRepository.ReplaceAllAsync(selection.CompanyId, items);
            // The target company may differ from the one on screen. The grid only reloads when
            // they match, because it lists the current company's records.
            if (selection.CompanyId == _companyContext.CompanyId)
            {
                await RefreshAsync();
            }

            var where = string.IsNullOrWhiteSpace(selection.CompanyName) ? string.Empty : $" ('{selection.CompanyName}' şirketine)";
            Status = $"{items.Count} cari hesap{where} içeri aktarıldı.";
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

    private static (List<CariHesap> Items, List<string> Errors) ParseExcel(string filePath)
    {
        using var engine = new ExcelEngine();
        IWorkbook workbook = engine.Excel.Workbooks.Open(filePath);
        IWorksheet sheet = workbook.Worksheets[0];

        var errors = new List<string>();
        var items = new List<CariHesap>();
        // LastRow comes from the used range, so trailing formatted but empty rows are walked too.
        // The rule below skips them.
        var lastRow = sheet.UsedRange.LastRow;

        // Row 1 is the header. Data starts at row 2.
        for (var row = 2; row <= lastRow; row++)
        {
            var code = sheet.Range[row, 1].Text?.Trim();
            var name = sheet.Range[row, 2].Text?.Trim();

            // A row with both code and name blank counts as empty and is ignored without an error.
            // A row with only one of them filled is an error that cites the sheet row number.
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            if (string.IsNullOrWhiteSpace(code))
            {
                errors.Add($"Satır {row}: Hesap Kodu boş olamaz.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                errors.Add($"Satır {row}: Ad Soyad boş olamaz.");
                continue;
            }

            items.Add(new CariHesap
            {
                HesapKodu = code,
                AdSoyad = name,
                TcVergiKimlikNo = sheet.Range[row, 3].Text?.Trim() ?? string.Empty,
                BankaSubeAdi = sheet.Range[row, 4].Text?.Trim() ?? string.Empty,
                Iban = sheet.Range[row, 5].Text?.Trim() ?? string.Empty,
                VergiDairesi = sheet.Range[row, 6].Text?.Trim() ?? string.Empty
            });
        }

        return (items, errors);
    }
}
