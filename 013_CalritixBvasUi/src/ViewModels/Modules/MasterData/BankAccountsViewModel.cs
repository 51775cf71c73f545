/*
 * Manages one company's bank account list (bank name, branch and IBAN) and feeds the CRUD
 * operations of the base view model through a repository scoped to the current company. It imports
 * rows from the first worksheet of an Excel file and writes a blank template for that import. It
 * also produces the table 4.2 output into a new versioned folder and records a submission batch
 * for it. Every import and export reads the active fiscal year from the settings store when it
 * runs, and the long-running steps set IsBusy and BusyMessage, then clear IsBusy when they finish.
 */
using System.Drawing;
using System.IO;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Models;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.Input;
using Syncfusion.XlsIO;

namespace Calritix.Bvas.Ui.ViewModels.Modules.MasterData
{
    /// <summary>
    /// Yönetici İşlemleri &gt; Mali Yılı Banka Hesapları.
    /// CRUD + Excel İçe Aktar / Şablon İndir.
    /// Alanlar: Banka Adı, Şube Adı, IBAN.
    /// Mali Yıl bu ekranda GÖRÜNMEZ; her zaman Genel Ayarlar'daki Aktif Mali Yıl'a
    /// kaydedilir.
    /// </summary>
    public partial class BankAccountsViewModel : CrudViewModel<BankAccount>
    {
        private readonly IBankAccountRepository _repository;
        private readonly IBankAccountEditDialogService _editDialogService;
        private readonly IFileDialogService _fileDialogService;
        private readonly IImportReportDialogService _importReportDialogService;
        private readonly IDialogService _dialogService;
        private readonly IApplicationSettingsStore _settingsStore;
        /// <summary>
        /// Holds the one exporter whose table code is "4.2", picked out of all the registered
        /// exporters.
        /// </summary>
        private readonly IBvasTableExporter _exporter;
        private readonly IBvasSubmissionBatchRepository _batchRepository;
        private readonly ICurrentCompanyContext _companyContext;
        private readonly IImportSourceDialogService _importSourceDialogService;

        protected override IDialogService DialogService => _dialogService;
        protected override IFileDialogService FileDialogService => _fileDialogService;

        protected override int GetEntityId(BankAccount entity) => entity.Id;

        public BankAccountsViewModel(
            IBankAccountRepository repository,
            IBankAccountEditDialogService editDialogService,
            IFileDialogService fileDialogService,
            IImportReportDialogService importReportDialogService,
            IDialogService dialogService,
            IApplicationSettingsStore settingsStore,
            IEnumerable<IBvasTableExporter> exporters,
            IBvasSubmissionBatchRepository batchRepository,
            ICurrentCompanyContext companyContext,
            IImportSourceDialogService importSourceDialogService)
        {
            _repository = repository;
            _editDialogService = editDialogService;
            _fileDialogService = fileDialogService;
            _importReportDialogService = importReportDialogService;
            _dialogService = dialogService;
            _settingsStore = settingsStore;
            // Single throws if no exporter has this code or if more than one does, so construction
            // fails unless exactly one is registered.
            _exporter = exporters.Single(e => e.TableCode == "4.2");
            _batchRepository = batchRepository;
            _companyContext = companyContext;
            _importSourceDialogService = importSourceDialogService;

            Title = "Banka Hesapları Bilgi Formu";
            CanGenerateBvasOutput = true;
        }

        /// <summary>
        /// Each repository call passes the current company's id, so the list and every change apply
        /// only to that company.
        /// </summary>
        protected override async Task<IReadOnlyList<BankAccount>> GetAllAsync()
            => await _repository.GetAllAsync(_companyContext.CompanyId);

        protected override Task AddAsync(BankAccount entity)
            => _repository.AddAsync(_companyContext.CompanyId, entity);

        protected override Task UpdateAsync(BankAccount entity)
            => _repository.UpdateAsync(_companyContext.CompanyId, entity);

        protected override Task DeleteEntityAsync(BankAccount entity)
            => _repository.DeleteAsync(_companyContext.CompanyId, entity.Id);

        protected override Task<BankAccount?> ShowEditDialogAsync(BankAccount? existing)
            => _editDialogService.ShowAsync(existing);

        protected override string GetDeleteConfirmationMessage(BankAccount entity)
            => $"'{entity.BankName} - {entity.Iban}' silinsin mi?";

        [RelayCommand]
        private async Task ImportFromExcelAsync()
        {
            // The selection carries both a file path and a target company, which may differ from
            // the company currently shown.
            var selection = await _importSourceDialogService.ShowAsync(
                "Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls",
                "Banka Hesapları İçe Aktar");
            if (selection is null) return;
            string filePath = selection.FilePath;

            // The fiscal year is read once, before confirmation, and every imported row is stamped
            // with it, because the sheet has no fiscal year column.
            int fiscalYear = _settingsStore.Read().ActiveFiscalYear;
            var confirm = await _dialogService.ShowQuestionAsync(
                "CALRITIX BVAS",
                $"Hesaplar {fiscalYear} mali yılı (Aktif Mali Yıl) için içe aktarılacak. Devam edilsin mi?",
                "Devam Et",
                "Vazgeç");
            if (confirm != MessageDialogResult.Yes) return;

            IsBusy = true;
            BusyMessage = "İçe aktarılıyor...";

            try
            {
                // Reading the workbook runs on a worker thread so a large file does not block the
                // UI while busy is shown.
                var (rows, errors, totalRows) = await Task.Run(() => ReadImportRows(filePath, fiscalYear));

                int successCount = 0;
                foreach (var row in rows)
                {
                    // Rows are merged one at a time into the selected company. If a merge throws,
                    // the rows already merged stay saved, and the error dialog replaces the import
                    // report.
                    await _repository.MergeAsync(selection.CompanyId, row.BankName, row.BranchName, row.Iban, row.FiscalYear);
                    successCount++;
                }

                // The visible list is reloaded only when something was merged into the company on
                // screen. An import into another company leaves this view unchanged.
                if (successCount > 0 && selection.CompanyId == _companyContext.CompanyId)
                    await RefreshAsync();

                var result = new ImportResult
                {
                    TotalRows = totalRows,
                    SuccessCount = successCount,
                    Errors = errors
                };
                await _importReportDialogService.ShowAsync("Banka Hesapları İçe Aktarma Sonucu", result);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowErrorAsync("CALRITIX BVAS", "İçe aktarma başarısız: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Reads the first worksheet: row 1 is the header and data starts at row 2, with bank name,
        /// branch and IBAN in columns 1 to 3. It returns the valid rows, the per-row errors and the
        /// number of rows after the header.
        /// </summary>
        private static (List<(string BankName, string BranchName, string Iban, int FiscalYear)> Rows, List<ImportRowError> Errors, int TotalRows) ReadImportRows(string filePath, int fiscalYear)
        {
            using ExcelEngine excelEngine = new ExcelEngine();
            var workbook = excelEngine.Excel.Workbooks.Open(filePath);
            var sheet = workbook.Worksheets[0];

            var errors = new List<ImportRowError>();
            var rows = new List<(string BankName, string BranchName, string Iban, int FiscalYear)>();
            int lastRow = sheet.UsedRange.LastRow;

            for (int row = 2; row <= lastRow; row++)
            {
                // Text is trimmed and a null cell becomes an empty string, so the blank checks
                // below see whitespace-only cells as empty.
                string bankName = sheet.Range[row, 1].Text?.Trim() ?? string.Empty;
                string branchName = sheet.Range[row, 2].Text?.Trim() ?? string.Empty;
                string iban = sheet.Range[row, 3].Text?.Trim() ?? string.Empty;

                // A row with both bank name and IBAN blank is skipped silently, even if a branch
                // is filled. It adds neither an error nor a success.
                if (string.IsNullOrWhiteSpace(bankName) && string.IsNullOrWhiteSpace(iban))
                    continue;
                // A row with only one of the two required fields fails with an error naming its
                // sheet row. The branch name may stay empty.
                if (string.IsNullOrWhiteSpace(bankName)) { errors.Add(new ImportRowError { RowNumber = row, Message = "Banka adı boş olamaz." }); continue; }
                if (string.IsNullOrWhiteSpace(iban)) { errors.Add(new ImportRowError { RowNumber = row, Message = "IBAN boş olamaz." }); continue; }

                rows.Add((bankName, branchName, iban, fiscalYear));
            }

            // The total counts every row after the header, including skipped blank ones. For
            // example, with lastRow 5, one blank row and one missing IBAN, the total is 4, two
            // rows succeed and one error is listed.
            return (rows, errors, lastRow - 1);
        }

        [RelayCommand]
        private async Task DownloadTemplateAsync()
        {
            string? filePath = _fileDialogService.SaveFile(
                "Excel Dosyaları (*.xlsx)|*.xlsx",
                "BankaHesaplariSablon.xlsx",
                "Banka Hesapları Şablonu Kaydet");
            // A null or empty path means the save dialog was cancelled.
            if (string.IsNullOrEmpty(filePath)) return;

            try
            {
                // The file is built on a worker thread, and any failure while building or saving
                // is shown by the catch below.
                await Task.Run(() => BuildTemplateFile(filePath));

                int fiscalYear = _settingsStore.Read().ActiveFiscalYear;
                await _dialogService.ShowInformationAsync("CALRITIX BVAS",
                    $"Şablon oluşturuldu. İçe aktarırken tüm hesaplar o anki Aktif Mali Yıl'a ({fiscalYear}) kaydedilecek — şablonda ayrı bir Mali Yıl kolonu yok.");
            }
            catch (Exception ex)
            {
                await _dialogService.ShowErrorAsync("CALRITIX BVAS", "Şablon oluşturulamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a one-sheet xlsx file whose columns are in the order ReadImportRows expects, plus
        /// one italic example row.
        /// </summary>
        private static void BuildTemplateFile(string filePath)
        {
            using ExcelEngine excelEngine = new ExcelEngine();
            excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
            var workbook = excelEngine.Excel.Workbooks.Create(1);
            var sheet = workbook.Worksheets[0];
            sheet.Name = "Banka Hesapları";

            string[] headers = { "Banka Adı", "Şube Adı", "IBAN" };
            for (int i = 0; i < headers.Length; i++)
                sheet.Range[1, i + 1].Text = headers[i];

            var headerRange = sheet.Range[1, 1, 1, headers.Length];
            headerRange.CellStyle.Font.Bold = true;
            headerRange.CellStyle.Color = Color.FromArgb(221, 235, 247);
            headerRange.CellStyle.Borders.LineStyle = ExcelLineStyle.Thin;

            // The import starts reading at row 2, so this example row is imported as data unless
            // the user overwrites or deletes it.
            sheet.Range[2, 1].Text = "Ziraat Bankası";
            sheet.Range[2, 2].Text = "Merkez Şubesi";
            sheet.Range[2, 3].Text = "TR350001006237344225068012";
            sheet.Range[2, 1, 2, headers.Length].CellStyle.Font.Italic = true;

            // Freezing at A2 keeps the header row visible while scrolling.
            sheet.Range["A2"].FreezePanes();
            sheet.UsedRange.AutofitColumns();

            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Banka hesapları BVAS 4.2 tablosu için versiyonlu batch klasörü altında çıktı üretir.
        /// </summary>
        public async override Task GenerateBvasOutputAsync()
        {
            var settings = _settingsStore.Read();
            // With no output folder set, only a status message is shown, and the busy state is
            // never entered.
            if (string.IsNullOrWhiteSpace(settings.BvasOutputFolderPath))
            {
                Status = "Önce Genel Ayarlar'dan BVAS Çıktı Klasörü seçilmeli.";
                return;
            }

            int fiscalYear = settings.ActiveFiscalYear;
            IsBusy = true;
            BusyMessage = "BVAS çıktısı oluşturuluyor...";

            try
            {
                // The version comes from the batch repository for this company and fiscal year, so
                // each run gets its own folder.
                int version = await _batchRepository.GetNextVersionAsync(_companyContext.CompanyId, fiscalYear);
                // The title is cleaned of invalid file-name characters. For example, version 3
                // gives "v3_Banka Hesapları Bilgi Formu", since spaces are allowed.
                string batchFolderName = $"v{version}_{SanitizeForPath(Title)}";
                // The folder layout is the output root, then the fiscal year, then the versioned
                // batch folder. CreateDirectory also creates any missing parent folders.
                string outputFolder = Path.Combine(settings.BvasOutputFolderPath, fiscalYear.ToString(), batchFolderName);
                Directory.CreateDirectory(outputFolder);

                var result = await _exporter.ExportAsync(fiscalYear, outputFolder);

                // NoData and Error only set a status message. Only Error also opens an error
                // dialog further down.
                Status = result.Status switch
                {
                    BvasSubmissionItemStatus.Success => $"BVAS çıktısı oluşturuldu: {result.FileName}.",
                    BvasSubmissionItemStatus.NoData => $"BVAS çıktısı oluşturulamadı: {fiscalYear} mali yılı için banka hesabı yok.",
                    _ => $"BVAS çıktısı oluşturulamadı: {result.ErrorMessage}"
                };

                // The history is recorded in its own try block, so a failure here cannot undo or
                // hide the result of the export above.
                try
                {
                    var batch = new BvasSubmissionBatch
                    {
                        FiscalYear = fiscalYear,
                        PeriodLabel = Title,
                        Version = version,
                        Status = result.Status == BvasSubmissionItemStatus.Error
                            ? BvasSubmissionBatchStatus.Failed
                            : BvasSubmissionBatchStatus.Created,
                        BatchType = BvasSubmissionBatchType.Tekli,
                        OutputFolderPath = outputFolder,
                        CreatedAtUtc = DateTime.UtcNow,
                        CreatedBy = Environment.UserName
                    };
                    // The batch id returned here links the single item for table 4.2 to its batch.
                    int batchId = await _batchRepository.CreateAsync(_companyContext.CompanyId, batch);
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
                            GeneratedAtUtc = DateTime.UtcNow
                        }
                    });
                }
                catch
                {
                    // Gönderim geçmişi kaydı başarısız olsa bile BVAS dosyası zaten üretildi;
                    // ana akış bundan etkilenmemeli.
                }

                // The Status text set above is reused as the dialog message, so the dialog and the
                // status line match.
                if (result.Status == BvasSubmissionItemStatus.Error)
                    await _dialogService.ShowErrorAsync("CALRITIX BVAS", Status);
            }
            catch (Exception ex)
            {
                Status = "BVAS çıktısı oluşturulamadı: " + ex.Message;
                await _dialogService.ShowErrorAsync("CALRITIX BVAS", Status);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Replaces each character that Path reports as invalid in a file name with '_' and keeps
        /// the length unchanged. For example, "A/B" becomes "A_B".
        /// </summary>
        private static string SanitizeForPath(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
