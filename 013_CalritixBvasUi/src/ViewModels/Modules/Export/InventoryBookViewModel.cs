/*
 * Manages the current company's inventory book entries through the base CRUD view model, passing
 * the company id from the context into every repository call. It adds three commands. The first
 * imports rows from the first worksheet of an Excel file into the active fiscal year. The second
 * writes a template whose columns follow the same order the importer reads. The third generates
 * BVAS output: it gets the next version from the batch repository, creates a folder under the
 * configured output path and fiscal year, runs the exporter into it, then records a submission
 * batch with one item describing the result.
 */
using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Models;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.Input;
using Syncfusion.XlsIO;

namespace Calritix.Bvas.Ui.ViewModels.Modules.Export;

public partial class InventoryBookViewModel : CrudViewModel<InventoryBookEntry>
{
    private readonly IInventoryBookEntryRepository _repository;
    private readonly IInventoryBookEntryEditDialogService _editDialogService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IImportReportDialogService _importReportDialogService;
    private readonly IDialogService _dialogService;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IBvasTableExporter _exporter;
    private readonly IBvasSubmissionBatchRepository _batchRepository;
    /// <summary>
    /// The company id is read from this context on each call, not cached, so a company switch
    /// changes which rows later calls touch.
    /// </summary>
    private readonly ICurrentCompanyContext _companyContext;

    protected override IDialogService DialogService => _dialogService;
    protected override IFileDialogService FileDialogService => _fileDialogService;
    protected override int GetEntityId(InventoryBookEntry entity) => entity.Id;

    public InventoryBookViewModel(
        IInventoryBookEntryRepository repository,
        IInventoryBookEntryEditDialogService editDialogService,
        IFileDialogService fileDialogService,
        IImportReportDialogService importReportDialogService,
        IDialogService dialogService,
        IApplicationSettingsStore settingsStore,
        IEnumerable<IBvasTableExporter> exporters,
        IBvasSubmissionBatchRepository batchRepository,
        ICurrentCompanyContext companyContext)
    {
        _repository = repository;
        _editDialogService = editDialogService;
        _fileDialogService = fileDialogService;
        _importReportDialogService = importReportDialogService;
        _dialogService = dialogService;
        _settingsStore = settingsStore;
        // Single throws unless exactly one injected exporter has this table code, so construction
        // fails when none or several are registered.
        _exporter = exporters.Single(e => e.TableCode == "4.7");
        _batchRepository = batchRepository;
        _companyContext = companyContext;
        Title = "Envanter Defteri";
        CanGenerateBvasOutput = true;
    }

    protected override async Task<IReadOnlyList<InventoryBookEntry>> GetAllAsync()
        => await _repository.GetAllAsync(_companyContext.CompanyId);
    protected override Task AddAsync(InventoryBookEntry entity) => _repository.AddAsync(_companyContext.CompanyId, entity);
    protected override Task UpdateAsync(InventoryBookEntry entity) => _repository.UpdateAsync(_companyContext.CompanyId, entity);
    protected override Task DeleteEntityAsync(InventoryBookEntry entity) => _repository.DeleteAsync(_companyContext.CompanyId, entity.Id);
    protected override Task<InventoryBookEntry?> ShowEditDialogAsync(InventoryBookEntry? existing) => _editDialogService.ShowAsync(existing);
    /// <summary>
    /// Shown by the base class before deleting; it names the entry by account name and code.
    /// </summary>
    protected override string GetDeleteConfirmationMessage(InventoryBookEntry entity) => $"'{entity.AccountName} ({entity.AccountCode})' silinsin mi?";

    [RelayCommand]
    private async Task ImportFromExcelAsync()
    {
        // A null or empty path means the dialog was cancelled, so nothing happens.
        var filePath = _fileDialogService.OpenFile("Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls", "Envanter Defteri İçe Aktar");
        if (string.IsNullOrEmpty(filePath)) return;

        // The fiscal year is read once, shown in the confirmation, and stamped on every imported
        // row, since the spreadsheet has no year column.
        var fiscalYear = _settingsStore.Read().ActiveFiscalYear;
        var confirm = await _dialogService.ShowQuestionAsync("CALRITIX BVAS",
            $"Kayıtlar {fiscalYear} mali yılı (Aktif Mali Yıl) için içe aktarılacak. Devam edilsin mi?", "Devam Et", "Vazgeç");
        if (confirm != MessageDialogResult.Yes) return;

        IsBusy = true;
        BusyMessage = "İçe aktarılıyor...";
        try
        {
            // Parsing runs on a worker thread so the UI stays responsive while the workbook is
            // read.
            var (toAdd, errors, totalRows) = await Task.Run(() => ReadFromExcel(filePath, fiscalYear));
            // Rows with errors never block valid rows; only valid rows are saved, and the grid is
            // refreshed only when something was added.
            if (toAdd.Count > 0)
            {
                await _repository.AddRangeAsync(_companyContext.CompanyId, toAdd);
                await RefreshAsync();
            }

            // TotalRows counts every row after the header, including blank rows skipped without an
            // error, so SuccessCount plus the error count can be less than TotalRows.
            var result = new ImportResult { TotalRows = totalRows, SuccessCount = toAdd.Count, Errors = errors };
            await _importReportDialogService.ShowAsync("Envanter Defteri İçe Aktarma Sonucu", result);
        }
        catch (Exception ex)
        {
            // Failures opening the file, saving or refreshing end up here; per-row validation
            // problems do not, since they are collected in the report instead.
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", "İçe aktarma başarısız: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Row 1 is treated as the header. Columns 1 to 12 are read in the fixed order that
    /// BuildTemplateFile writes, from date through notes.
    /// </summary>
    private static (List<InventoryBookEntry> toAdd, List<ImportRowError> errors, int totalRows) ReadFromExcel(string filePath, int fiscalYear)
    {
        using var excel = new ExcelEngine();
        var workbook = excel.Excel.Workbooks.Open(filePath);
        var sheet = workbook.Worksheets[0];

        var errors = new List<ImportRowError>();
        var toAdd = new List<InventoryBookEntry>();
        var lastRow = sheet.UsedRange.LastRow;

        for (var row = 2; row <= lastRow; row++)
        {
            var dateCell = sheet.Range[row, 1];
            var name = sheet.Range[row, 2].Text?.Trim();
            var code = sheet.Range[row, 3].Text?.Trim();
            var detail1 = sheet.Range[row, 4].Text?.Trim();
            var detail2 = sheet.Range[row, 5].Text?.Trim();
            var detail3 = sheet.Range[row, 6].Text?.Trim();
            var detail4 = sheet.Range[row, 7].Text?.Trim();
            var itemType = sheet.Range[row, 8].Text?.Trim();
            var qtyCell = sheet.Range[row, 9];
            var priceCell = sheet.Range[row, 10];
            var amtCell = sheet.Range[row, 11];
            var notes = sheet.Range[row, 12].Text?.Trim();

            // A row with both name and code blank is skipped silently, so empty spacer rows or
            // leftover formatting produce no errors.
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(code))
                continue;

            // Checks run in this order, and the first failure records one error with the sheet row
            // number and abandons the row, so a row with several problems reports only the first.
            if (!TryReadDate(dateCell, out var recordDate)) { errors.Add(new ImportRowError { RowNumber = row, Message = "Düzenleme tarihi geçersiz." }); continue; }
            if (string.IsNullOrWhiteSpace(name)) { errors.Add(new ImportRowError { RowNumber = row, Message = "Hesap adı boş olamaz." }); continue; }
            if (string.IsNullOrWhiteSpace(code)) { errors.Add(new ImportRowError { RowNumber = row, Message = "Hesap kodu boş olamaz." }); continue; }
            if (!TryReadDecimal(qtyCell, out var qty)) { errors.Add(new ImportRowError { RowNumber = row, Message = "Envanter miktarı geçersiz." }); continue; }
            if (!TryReadDecimal(priceCell, out var unitPrice)) { errors.Add(new ImportRowError { RowNumber = row, Message = "Birim fiyatı geçersiz." }); continue; }
            if (!TryReadDecimal(amtCell, out var amount)) { errors.Add(new ImportRowError { RowNumber = row, Message = "Tutar geçersiz." }); continue; }

            // Blank detail codes and notes become null, while ItemType becomes an empty string
            // when the cell has no text, so it is never null.
            toAdd.Add(new InventoryBookEntry
            {
                FiscalYear = fiscalYear,
                RecordDate = recordDate,
                AccountName = name,
                AccountCode = code,
                AccountDetailCode1 = string.IsNullOrWhiteSpace(detail1) ? null : detail1,
                AccountDetailCode2 = string.IsNullOrWhiteSpace(detail2) ? null : detail2,
                AccountDetailCode3 = string.IsNullOrWhiteSpace(detail3) ? null : detail3,
                AccountDetailCode4 = string.IsNullOrWhiteSpace(detail4) ? null : detail4,
                ItemType = itemType ?? string.Empty,
                Quantity = qty,
                UnitPrice = unitPrice,
                Amount = amount,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes,
            });
        }

        // Subtracting one removes the header row: with LastRow at 11, ten rows are reported as
        // total.
        return (toAdd, errors, lastRow - 1);
    }

    private static bool TryReadDate(IRange cell, out DateTime value)
    {
        // A cell holding a real date value is used as is. Otherwise the text must match one of the
        // listed formats exactly, always day before month or year first, parsed with the invariant
        // culture.
        if (cell.HasDateTime) { value = cell.DateTime; return true; }
        var text = cell.Text?.Trim();
        string[] formats = ["dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd"];
        return DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value);
    }

    private static bool TryReadDecimal(IRange cell, out decimal value)
    {
        // A numeric cell is converted directly. Text is tried with the current culture first and
        // then the invariant culture. NumberStyles.Any allows thousands separators, so the current
        // culture's separators decide how "1,500" is read before the invariant culture is tried.
        if (cell.HasNumber) { value = (decimal)cell.Number; return true; }
        // A cell with no text yields null here, which both parses reject, so an empty quantity,
        // price or amount cell fails the row.
        var text = cell.Text?.Trim();
        return decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    [RelayCommand]
    private async Task DownloadTemplateAsync()
    {
        // The suggested file name is only a default; the user may pick any path, and cancelling
        // returns null or empty.
        var filePath = _fileDialogService.SaveFile("Excel Dosyaları (*.xlsx)|*.xlsx", "EnvanterDefteriSablon.xlsx", "Envanter Defteri Şablonu Kaydet");
        if (string.IsNullOrEmpty(filePath)) return;

        try
        {
            await Task.Run(() => BuildTemplateFile(filePath));
            // Settings are read after the file is built, only to tell the user which fiscal year
            // an import would use.
            var fiscalYear = _settingsStore.Read().ActiveFiscalYear;
            await _dialogService.ShowInformationAsync("CALRITIX BVAS", $"Şablon oluşturuldu. İçe aktarırken tüm kayıtlar o anki Aktif Mali Yıl'a ({fiscalYear}) kaydedilecek — şablonda ayrı bir Mali Yıl kolonu yok.");
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", "Şablon oluşturulamadı: " + ex.Message);
        }
    }

    private static void BuildTemplateFile(string filePath)
    {
        using var excel = new ExcelEngine();
        excel.Excel.DefaultVersion = ExcelVersion.Xlsx;
        var workbook = excel.Excel.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Envanter Defteri";

        // These headers must stay in the column order ReadFromExcel reads; reordering here without
        // changing the importer would put values in the wrong fields.
        string[] headers = ["Düzenleme Tarihi", "Hesap Adı", "Hesap Kodu", "Detay Kod 1", "Detay Kod 2", "Detay Kod 3", "Detay Kod 4", "Cins/Tür", "Miktar", "Birim Fiyat", "Tutar", "Açıklama"];
        for (var i = 0; i < headers.Length; i++)
            sheet.Range[1, i + 1].Text = headers[i];

        var headerRange = sheet.Range[1, 1, 1, headers.Length];
        headerRange.CellStyle.Font.Bold = true;
        headerRange.CellStyle.Color = System.Drawing.Color.FromArgb(221, 235, 247);
        headerRange.CellStyle.Borders.LineStyle = ExcelLineStyle.Thin;

        // Row 2 is a sample. Its name and code are filled, so importing the template unchanged
        // would add it as a real entry.
        sheet.Range[2, 1].DateTime = DateTime.Today;
        sheet.Range[2, 1].NumberFormat = "dd.MM.yyyy";
        sheet.Range[2, 2].Text = "Demirbaşlar";
        sheet.Range[2, 3].Text = "255";
        sheet.Range[2, 8].Text = "Masa";
        sheet.Range[2, 9].Number = 10;
        sheet.Range[2, 10].Number = 1500;
        // The sample amount equals quantity times unit price (10 × 1500 = 15000), but the importer
        // reads Amount as given and never checks this.
        sheet.Range[2, 11].Number = 15000;
        sheet.Range[2, 12].Text = "Örnek açıklama (opsiyonel)";
        sheet.Range[2, 1, 2, headers.Length].CellStyle.Font.Italic = true;

        // Freezing at A2 keeps the header row visible while scrolling.
        sheet.Range["A2"].FreezePanes();
        // Autofit runs after all cells are written so the widths cover both the header and the
        // sample values.
        sheet.UsedRange.AutofitColumns();
        workbook.SaveAs(filePath);
    }

    public override async Task GenerateBvasOutputAsync()
    {
        var settings = _settingsStore.Read();
        // Without an output folder, only Status is set: no dialog is shown and no version number
        // is consumed.
        if (string.IsNullOrWhiteSpace(settings.BvasOutputFolderPath))
        {
            Status = "Önce Genel Ayarlar'dan BVAS Çıktı Klasörü seçilmeli.";
            return;
        }

        var fiscalYear = settings.ActiveFiscalYear;
        IsBusy = true;
        BusyMessage = "BVAS çıktısı oluşturuluyor...";
        try
        {
            // The version is per company and fiscal year. Output lands in a folder such as
            // <output>/<year>/v3_<title>, and the title is sanitized because it becomes part of
            // the path.
            var version = await _batchRepository.GetNextVersionAsync(_companyContext.CompanyId, fiscalYear);
            var versionFolderName = $"v{version}_{SanitizeForPath(Title)}";
            var outputFolder = System.IO.Path.Combine(settings.BvasOutputFolderPath, fiscalYear.ToString(), versionFolderName);
            // CreateDirectory does nothing if the folder already exists and creates any missing
            // parents.
            System.IO.Directory.CreateDirectory(outputFolder);

            var result = await _exporter.ExportAsync(fiscalYear, outputFolder);

            // The Success and NoData statuses each get their own message; any other status is
            // reported with the exporter's error message.
            Status = result.Status switch
            {
                BvasSubmissionItemStatus.Success => $"BVAS çıktısı oluşturuldu: {result.FileName}.",
                BvasSubmissionItemStatus.NoData => $"BVAS çıktısı oluşturulamadı: {fiscalYear} mali yılı için envanter kaydı yok.",
                _ => $"BVAS çıktısı oluşturulamadı: {result.ErrorMessage}",
            };

            // Recording the batch is best effort: any failure here is swallowed, so the status
            // text and the error dialog below still happen.
            try
            {
                // Only an exporter Error marks the batch Failed; NoData still records it as
                // Created.
                var batch = new BvasSubmissionBatch
                {
                    FiscalYear = fiscalYear,
                    PeriodLabel = Title,
                    Version = version,
                    Status = result.Status == BvasSubmissionItemStatus.Error ? BvasSubmissionBatchStatus.Failed : BvasSubmissionBatchStatus.Created,
                    BatchType = BvasSubmissionBatchType.Tekli,
                    OutputFolderPath = outputFolder,
                    CreatedAtUtc = DateTime.UtcNow,
                    CreatedBy = Environment.UserName,
                };
                // CreateAsync returns the new batch id, which the single item must reference, so
                // the batch is created before its items.
                var batchId = await _batchRepository.CreateAsync(_companyContext.CompanyId, batch);
                await _batchRepository.AddItemsAsync(batchId, new[]
                {
                    new BvasSubmissionBatchItem
                    {
                        BatchId = batchId,
                        TableCode = result.TableCode,
                        TableName = result.TableName,
                        FileName = result.FileName,
                        RowCount = result.RowCount,
                        Status = result.Status,
                        ErrorMessage = result.ErrorMessage,
                        GeneratedAtUtc = DateTime.UtcNow,
                    },
                });
            }
            catch
            {
            }

            // Only an Error result opens a dialog; Success and NoData are reported just through
            // Status.
            if (result.Status == BvasSubmissionItemStatus.Error)
                await _dialogService.ShowErrorAsync("CALRITIX BVAS", Status);
        }
        catch (Exception ex)
        {
            // This catches failures from the version lookup, folder creation or the exporter
            // itself, all before any batch is recorded.
            Status = "BVAS çıktısı oluşturulamadı: " + ex.Message;
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", Status);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string SanitizeForPath(string value)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes an underscore, so "A/B" becomes
        // "A_B"; all other characters, spaces included, are kept.
        return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
