/*
 * Keeps a company's uploaded PDF note files as revisions per fiscal year and produces the BVAS
 * output of the exporter registered under table code "4.5". Uploading copies the chosen PDF into a
 * folder under LocalApplicationData and records it through the repository. Open, activate and
 * delete act on SelectedItem. Upload, activate and delete each reload Items through RefreshAsync
 * when they succeed. Every repository call is scoped by the company ID from
 * ICurrentCompanyContext. GenerateBvasOutputAsync writes into a newly versioned folder and then
 * tries to record a submission batch for the run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;

public partial class NotesViewModel : BaseViewModel
{
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes; only files strictly larger than this are rejected.
    /// </summary>
    private const long MaxFileSizeBytes = 50L * 1024 * 1024;
    private readonly INotesDocumentRepository _repository;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IBvasTableExporter _exporter;
    private readonly IBvasSubmissionBatchRepository _batchRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public ObservableCollection<NotesDocument> Items { get; } = new();

    public NotesViewModel(
        INotesDocumentRepository repository,
        IFileDialogService fileDialogService,
        IDialogService dialogService,
        IApplicationSettingsStore settingsStore,
        IEnumerable<IBvasTableExporter> exporters,
        IBvasSubmissionBatchRepository batchRepository,
        ICurrentCompanyContext companyContext)
    {
        _repository = repository;
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        _settingsStore = settingsStore;
        // Single throws unless exactly one injected exporter has code "4.5".
        _exporter = exporters.Single(e => e.TableCode == "4.5");
        _batchRepository = batchRepository;
        _companyContext = companyContext;

        Title = "Mali Tablo Dipnot ve Açıklamaları";
        CanGenerateBvasOutput = true;
    }

    [ObservableProperty] private NotesDocument? _selectedItem;
    /// <summary>
    /// Recomputed by UpdateBvasOutputAvailability after each successful refresh.
    /// </summary>
    [ObservableProperty] private bool _canGenerateBvasOutputNow;

    [RelayCommand]
    private async Task UploadAsync()
    {
        var filePath = _fileDialogService.OpenFile("PDF Dosyaları (*.pdf)|*.pdf", "Dipnot PDF Seç");
        if (string.IsNullOrEmpty(filePath)) return;

        var fileInfo = new FileInfo(filePath);
        // The size check runs before any prompt or copy, so an oversized file changes nothing.
        if (fileInfo.Length > MaxFileSizeBytes)
        {
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", "Dosya boyutu 50 MB sınırını aşıyor.");
            return;
        }

        var fiscalYear = _settingsStore.Read().ActiveFiscalYear;
        // Only the active fiscal year from settings is checked; when it has no active revision,
        // the upload goes ahead without a question.
        var existing = await _repository.GetActiveByFiscalYearAsync(_companyContext.CompanyId, fiscalYear);

        if (existing is not null)
        {
            var confirmNew = await _dialogService.ShowQuestionAsync(
                "CALRITIX BVAS",
                $"{fiscalYear} mali yılı için zaten aktif bir dipnot revizyonu var ({existing.FileName}). Yeni dosya yeni bir revizyon olarak eklenip aktif hale getirilecek, önceki revizyon geçmişte saklanacak (silinmeyecek). Devam edilsin mi?",
                "Devam Et", "Vazgeç");
            // Any answer other than Yes stops before anything is copied.
            if (confirmNew != MessageDialogResult.Yes) return;
        }

        IsBusy = true;
        BusyMessage = "Yükleniyor...";
        try
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calritix.Bvsa", "Dipnotlar");
            Directory.CreateDirectory(appData);
            // The fiscal year and a UTC timestamp to the second prefix the original name, so
            // repeat uploads of the same file get distinct stored names. File.Copy without
            // overwrite throws if the name exists, and the catch shows that error.
            var storedName = $"{fiscalYear}_{DateTime.UtcNow:yyyyMMddHHmmss}_{Path.GetFileName(filePath)}";
            var destPath = Path.Combine(appData, storedName);
            File.Copy(filePath, destPath);

            // FileName keeps the original name while FilePath points to the stored copy; the size
            // comes from the FileInfo read before copying.
            await _repository.AddRevisionAsync(_companyContext.CompanyId, new NotesDocument
            {
                FiscalYear = fiscalYear,
                FileName = Path.GetFileName(filePath),
                FilePath = destPath,
                FileSizeBytes = fileInfo.Length,
                UploadedAtUtc = DateTime.UtcNow,
            });

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", "Yükleme başarısız: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Open()
    {
        if (SelectedItem is null || !File.Exists(SelectedItem.FilePath)) return;
        // UseShellExecute hands the path to the shell, which opens it with the default program for
        // PDFs.
        Process.Start(new ProcessStartInfo(SelectedItem.FilePath) { UseShellExecute = true });
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        if (SelectedItem is null || SelectedItem.IsActive) return;
        IsBusy = true;
        BusyMessage = "Aktif yapılıyor...";
        try
        {
            // The fiscal year is passed along with the ID so the repository gets both.
            await _repository.SetActiveAsync(_companyContext.CompanyId, SelectedItem.Id, SelectedItem.FiscalYear);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", "Aktif yapılamadı: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanActivate() => SelectedItem is not null && !SelectedItem.IsActive;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteDocumentAsync()
    {
        if (SelectedItem is null) return;

        // Items holds every document from the last refresh. This counts other revisions of the
        // same fiscal year, so an active revision is blocked only while its year has another one.
        // The sole revision of a year can always be deleted.
        var hasOtherRevisions = Items.Any(i => i.FiscalYear == SelectedItem.FiscalYear && i.Id != SelectedItem.Id);
        if (SelectedItem.IsActive && hasOtherRevisions)
        {
            await _dialogService.ShowWarningAsync("CALRITIX BVAS",
                "Aktif revizyon silinemez. Önce başka bir revizyonu Aktif Yap, sonra bunu sil.");
            return;
        }

        var confirm = await _dialogService.ShowQuestionAsync("CALRITIX BVAS",
            $"{SelectedItem.FiscalYear} mali yılı - {SelectedItem.FileName} revizyonu silinsin mi?", "Sil", "Vazgeç");
        if (confirm != MessageDialogResult.Yes) return;

        IsBusy = true;
        try
        {
            // The record is removed before the file. If DeleteAsync throws, the file is kept, the
            // error is shown and the list is reloaded.
            await _repository.DeleteAsync(_companyContext.CompanyId, SelectedItem.Id);
            // The stored file is removed only after the record delete succeeds; a file already
            // gone is skipped.
            if (File.Exists(SelectedItem.FilePath))
            {
                File.Delete(SelectedItem.FilePath);
            }
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", "Silinemedi: " + ex.Message);
            // The reload after a failure swallows its own exceptions, so the error dialog already
            // shown stays the only report.
            try
            {
                await RefreshAsync();
            }
            catch
            {
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDelete() => SelectedItem is not null;

    private bool HasSelection() => SelectedItem is not null;

    [ObservableProperty] private Uri? _previewSource;

    /// <summary>
    /// All three commands depend on SelectedItem, so their CanExecute is re-queried here. The
    /// preview URI is set only if the file exists at selection time.
    /// </summary>
    partial void OnSelectedItemChanged(NotesDocument? value)
    {
        OpenCommand.NotifyCanExecuteChanged();
        DeleteDocumentCommand.NotifyCanExecuteChanged();
        ActivateCommand.NotifyCanExecuteChanged();
        PreviewSource = value is not null && File.Exists(value.FilePath) ? new Uri(value.FilePath) : null;
    }

    /// <summary>
    /// HasPreview and NoPreview are computed, so their change notifications are raised by hand.
    /// </summary>
    partial void OnPreviewSourceChanged(Uri? value)
    {
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(NoPreview));
    }

    public bool HasPreview => PreviewSource is not null;
    public bool NoPreview => !HasPreview;

    public override async Task InitializeAsync()
    {
        await RefreshAsync();
    }

    /// <summary>
    /// There is no catch here, so repository errors reach the caller. Items is cleared only after
    /// GetAllAsync returns, which leaves the old list in place if it fails.
    /// </summary>
    public override async Task RefreshAsync()
    {
        IsBusy = true;
        BusyMessage = "Yükleniyor...";
        try
        {
            var list = await _repository.GetAllAsync(_companyContext.CompanyId);
            Items.Clear();
            foreach (var item in list)
            {
                Items.Add(item);
            }
            ItemCount = Items.Count;
            UpdateBvasOutputAvailability();
            LastUpdateText = $"Son güncelleme: {DateTime.Now:HH:mm:ss}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateBvasOutputAvailability()
    {
        var activeFiscalYear = _settingsStore.Read().ActiveFiscalYear;
        // True only when some active revision belongs to the fiscal year now active in settings.
        // If only another year has an active revision, the result is false.
        CanGenerateBvasOutputNow = Items.Any(i => i.IsActive && i.FiscalYear == activeFiscalYear);
    }

    public override async Task GenerateBvasOutputAsync()
    {
        var settings = _settingsStore.Read();
        // Without an output folder the run stops with just a status message; no version is taken
        // and nothing is written.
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
            var version = await _batchRepository.GetNextVersionAsync(_companyContext.CompanyId, fiscalYear);
            var safeTitle = SanitizeForPath(Title);
            // The layout is <output folder>/<fiscal year>/v<version>_<sanitized Title>, so each
            // run gets a fresh folder from the next batch version.
            var outputFolder = Path.Combine(settings.BvasOutputFolderPath, fiscalYear.ToString(), $"v{version}_{safeTitle}");
            Directory.CreateDirectory(outputFolder);

            var result = await _exporter.ExportAsync(fiscalYear, outputFolder);

            // NoData is reported with the same "could not be created" text as Error, yet only
            // Error counts as a failed batch below.
            Status = result.Status switch
            {
                BvasSubmissionItemStatus.Success => $"BVAS çıktısı oluşturuldu: {result.FileName}.",
                BvasSubmissionItemStatus.NoData => $"BVAS çıktısı oluşturulamadı: {result.ErrorMessage}",
                _ => $"BVAS çıktısı oluşturulamadı: {result.ErrorMessage}",
            };

            // Recording the batch is best effort. Any failure while saving the batch or its item
            // is ignored, so the export status text stays and no dialog appears.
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
                    CreatedBy = Environment.UserName,
                };
                var batchId = await _batchRepository.CreateAsync(_companyContext.CompanyId, batch);
                await _batchRepository.AddItemsAsync(batchId, new[]
                {
                    new BvasSubmissionBatchItem
                    {
                        // The item uses the ID returned by CreateAsync, so the batch must be
                        // created before its items are added.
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

            // Only Error raises a dialog; NoData is reported through Status alone.
            if (result.Status == BvasSubmissionItemStatus.Error)
            {
                await _dialogService.ShowErrorAsync("CALRITIX BVAS", Status);
            }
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
    /// Replaces each character that Path.GetInvalidFileNameChars lists with '_'. For example, "A/B"
    /// becomes "A_B", since '/' is in that list.
    /// </summary>
    private static string SanitizeForPath(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
