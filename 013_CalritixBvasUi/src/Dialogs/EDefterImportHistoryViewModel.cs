/*
 * Drives a dialog that lists the current company's e-Defter import batches for one fiscal year and
 * lets the user export that list to an xlsx workbook, rebuild the aggregated reports, or delete
 * one batch. LoadAsync fills Batches from the repository, with ToRow turning each record into
 * display strings. HasNoRecords, IsRebuilding, SelectedBatch and IsDeleting feed the Can*
 * properties, and those decide whether each command is enabled. Deleting removes the batch,
 * rebuilds the reports and then reloads the list. The constructor loads nothing, so the owner has
 * to call LoadAsync. Failures end up in ErrorMessage, in an error dialog, or in both.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class EDefterImportHistoryViewModel : ObservableObject
{
    private readonly IEDefterImportRepository _repository;
    private readonly IEDefterErpAggregationService _aggregationService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly ICurrentCompanyContext _companyContext;
    /// <summary>
    /// Fixed for the view model's lifetime. It scopes the history query and the rebuilds, and it
    /// appears in the title and in the default export file name.
    /// </summary>
    private readonly int _fiscalYear;

    /// <summary>
    /// Raised only by the Close command. Whatever hosts the dialog subscribes to this event to
    /// close it.
    /// </summary>
    public event Action? CloseRequested;

    [ObservableProperty] private string title;
    /// <summary>
    /// Starts true so the view shows a loading state until LoadAsync's finally block clears it.
    /// </summary>
    [ObservableProperty] private bool isLoading = true;
    [ObservableProperty] private string? errorMessage;
    /// <summary>
    /// Starts true, so Export and Rebuild stay disabled until a load finds at least one row. The
    /// attributes re-raise both Can* properties and both commands' CanExecute whenever this value
    /// changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanExport))][NotifyPropertyChangedFor(nameof(CanRebuildReports))][NotifyCanExecuteChangedFor(nameof(ExportCommand))][NotifyCanExecuteChangedFor(nameof(RebuildReportsCommand))] private bool hasNoRecords = true;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanRebuildReports))][NotifyCanExecuteChangedFor(nameof(RebuildReportsCommand))] private bool isRebuilding;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanDelete))][NotifyCanExecuteChangedFor(nameof(DeleteCommand))] private EDefterImportHistoryRow? selectedBatch;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanDelete))][NotifyCanExecuteChangedFor(nameof(DeleteCommand))] private bool isDeleting;

    public bool CanExport => !HasNoRecords;
    /// <summary>
    /// Both conditions must hold, so a second rebuild cannot start while one is still running.
    /// </summary>
    public bool CanRebuildReports => !HasNoRecords && !IsRebuilding;

    public bool CanDelete => SelectedBatch != null && !IsDeleting;

    public ObservableCollection<EDefterImportHistoryRow> Batches { get; } = new();

    public EDefterImportHistoryViewModel(
        IEDefterImportRepository repository,
        IEDefterErpAggregationService aggregationService,
        IFileDialogService fileDialogService,
        IDialogService dialogService,
        ICurrentCompanyContext companyContext,
        int fiscalYear)
    {
        _repository = repository;
        _aggregationService = aggregationService;
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        _companyContext = companyContext;
        _fiscalYear = fiscalYear;
        title = $"{fiscalYear} — e-Defter İçe Aktarma Tarihçesi";
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the captured context, because Batches
            // is the collection bound to the view.
            var batches = await _repository.GetBatchHistoryAsync(_companyContext.CompanyId, _fiscalYear, ct).ConfigureAwait(true);
            // Cleared before refilling so a reload after a delete replaces the rows instead of
            // appending to them. If the repository call throws, the earlier rows and HasNoRecords
            // stay as they were.
            Batches.Clear();
            foreach (var batch in batches)
            {
                Batches.Add(ToRow(batch));
            }

            HasNoRecords = Batches.Count == 0;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The status text reads success only for Basarili, and any berat status other than Beratli
    /// reads as draft. The detail column shows ErrorMessage only for Hata and Summary otherwise,
    /// with null becoming empty. The import time is converted to local time and formatted with the
    /// invariant culture.
    /// </summary>
    private static EDefterImportHistoryRow ToRow(EDefterImportBatchRecord batch)
    {
        return new EDefterImportHistoryRow(
            batch.Id,
            batch.FileName,
            batch.DocumentUniqueId,
            $"{batch.PeriodCoveredStart:dd.MM.yyyy} - {batch.PeriodCoveredEnd:dd.MM.yyyy}",
            batch.BeratStatus == EDefterBeratStatus.Beratli ? "Beratlı (İmzalı/Kesinleşmiş)" : "Taslak (İmzasız)",
            batch.Status == EDefterImportBatchStatus.Basarili ? "Başarılı" : "Hata",
            batch.EntryCount,
            batch.LineCount,
            batch.ImportedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
            string.IsNullOrWhiteSpace(batch.ImportedBy) ? "-" : batch.ImportedBy!,
            batch.Status != EDefterImportBatchStatus.Hata ? batch.Summary ?? string.Empty : batch.ErrorMessage ?? string.Empty);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // Repeats the CanExport check in case the command is run without the UI gating it.
        if (Batches.Count == 0)
        {
            return;
        }

        var filePath = _fileDialogService.SaveFile(
            "Excel Dosyaları (*.xlsx)|*.xlsx",
            $"eDefter_Tarihce_{_fiscalYear}.xlsx",
            "Tarihçeyi Dışa Aktar");

        // A null or blank path means the user cancelled the save dialog.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            // The workbook is built on a thread-pool thread so the UI stays responsive. Batches is
            // copied to an array inside that work, and the success dialog only appears if the
            // build did not throw.
            await Task.Run(() => BuildHistoryExcelFile(filePath, _fiscalYear, Batches.ToArray()));
            await _dialogService.ShowSuccessAsync("Dışa Aktarıldı", $"Tarihçe şu dosyaya kaydedildi:\n{filePath}");
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Dışa Aktarma Başarısız", ex.Message);
        }
    }

    /// <summary>
    /// Row 1 holds the headers and data starts at row 2. Columns 6 and 7 are written as numbers and
    /// the other columns as text.
    /// </summary>
    private static void BuildHistoryExcelFile(string filePath, int fiscalYear, IReadOnlyList<EDefterImportHistoryRow> rows)
    {
        using var engine = new Syncfusion.XlsIO.ExcelEngine();
        engine.Excel.DefaultVersion = Syncfusion.XlsIO.ExcelVersion.Excel2016;
        var workbook = engine.Excel.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Tarihçe";

        var headers = new[] { "Dosya Adı", "Belge No", "Dönem", "Berat Durumu", "Sonuç", "Fiş", "Satır", "Tarih", "Kullanıcı", "Özet / Hata" };
        for (var i = 0; i < headers.Length; i++)
        {
            sheet.Range[1, i + 1].Text = headers[i];
        }

        var header = sheet.Range[1, 1, 1, headers.Length];
        header.CellStyle.Font.Bold = true;
        header.CellStyle.Color = System.Drawing.Color.FromArgb(0xDD, 0xEB, 0xF7);
        header.CellStyle.Borders.LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin;

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Excel ranges are 1-based and row 1 is the header, so the first row (i = 0) lands on
            // Excel row 2.
            var excelRow = i + 2;
            sheet.Range[excelRow, 1].Text = row.FileName;
            sheet.Range[excelRow, 2].Text = row.DocumentUniqueId;
            sheet.Range[excelRow, 3].Text = row.PeriodText;
            sheet.Range[excelRow, 4].Text = row.BeratStatusText;
            sheet.Range[excelRow, 5].Text = row.StatusText;
            // Written with Number rather than Text so the entry and line counts stay numeric in
            // Excel.
            sheet.Range[excelRow, 6].Number = row.EntryCount;
            sheet.Range[excelRow, 7].Number = row.LineCount;
            sheet.Range[excelRow, 8].Text = row.ImportedAtText;
            sheet.Range[excelRow, 9].Text = row.ImportedByText;
            sheet.Range[excelRow, 10].Text = row.DetailText;
        }

        sheet.Range["A1"].FreezePanes();
        // Runs after every row is written, so the column widths cover both the headers and the
        // data.
        sheet.UsedRange.AutofitColumns();
        workbook.SaveAs(filePath);
    }

    [RelayCommand(CanExecute = nameof(CanRebuildReports))]
    private async Task RebuildReportsAsync()
    {
        // Set before the first await, which disables the command at once and blocks a second
        // click.
        IsRebuilding = true;
        try
        {
            var result = await _aggregationService.RebuildAsync(_companyContext.CompanyId, _fiscalYear).ConfigureAwait(true);
            await _dialogService.ShowSuccessAsync("Raporlar Yeniden Oluşturuldu", result.BuildSummaryText());
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await _dialogService.ShowErrorAsync("Raporlar Yeniden Oluşturulamadı", ex.Message);
        }
        finally
        {
            IsRebuilding = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        // Copied to a local so the batch being deleted cannot change if the selection moves while
        // the confirmation dialog is open.
        var target = SelectedBatch;
        if (target == null)
        {
            return;
        }

        var confirm = await _dialogService.ShowWarningConfirmAsync(
            "e-Defter Kaydını Sil",
            $"\"{target.FileName}\" ({target.PeriodText}) kaydını KALICI olarak silmek üzeresiniz.\n\n" +
            $"Bu işlem GERİ ALINAMAZ. Bu dosyaya ait tüm yevmiye satırları silinecek ve Bilanço/Gelir Tablosu/Mizan/Birleştirilmiş Veriler raporları kalan verilerle yeniden oluşturulacaktır.\n\n" +
            $"Devam edilsin mi?",
            "Evet",
            "Hayır");

        // Any answer other than Yes cancels without touching data.
        if (confirm != MessageDialogResult.Yes)
        {
            return;
        }

        IsDeleting = true;
        try
        {
            // The delete happens before the rebuild so the reports reflect only the remaining
            // data. If the delete throws, no rebuild runs. If the rebuild throws, the batch is
            // already gone but the list is not reloaded.
            await _repository.DeleteBatchAsync(_companyContext.CompanyId, target.BatchId, target.DocumentUniqueId).ConfigureAwait(true);
            var result = await _aggregationService.RebuildAsync(_companyContext.CompanyId, _fiscalYear).ConfigureAwait(true);
            // Cleared before reloading, because LoadAsync replaces every row and the deleted row
            // no longer exists.
            SelectedBatch = null;
            // LoadAsync catches its own exceptions into ErrorMessage, so a failed reload still
            // leads to the success dialog.
            await LoadAsync().ConfigureAwait(true);
            await _dialogService.ShowSuccessAsync("Silindi", "Kayıt silindi, raporlar yeniden oluşturuldu.\n\n" + result.BuildSummaryText());
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await _dialogService.ShowErrorAsync("Silinemedi", ex.Message);
        }
        finally
        {
            // Runs on every path, re-enabling Delete for whatever batch is selected next.
            IsDeleting = false;
        }
    }
}
