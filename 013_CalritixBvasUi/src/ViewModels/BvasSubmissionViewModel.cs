/*
 * Backs the BVAS submission screen for the current company. RefreshAsync loads the company's
 * packages newest first and keeps the selection by id; the selection fills SelectedBatchItems and
 * enables the package commands. GenerateBvasOutputAsync asks the create dialog for a request, runs
 * each chosen exporter into a new versioned folder and stores the package with its items. Archive,
 * restore, mark-submitted and delete go through RunOnBatchAsync, which shows errors and refreshes
 * after success. Each refresh overwrites Status, so any later message is set after it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;

using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Bvas;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels;

/// <summary>
/// "BVAS Veri Hazırla": the company's submission packages. A new package runs the chosen table
/// exporters into &lt;output&gt;\&lt;year&gt;\v&lt;version&gt;_&lt;label&gt; and records the package and one
/// item per table; packages can be zipped (archived), restored, marked as submitted or deleted.
/// </summary>
public sealed partial class BvasSubmissionViewModel : BaseViewModel
{
    private readonly IBvasSubmissionBatchRepository _batchRepository;
    private readonly IBvasSubmissionCreateDialogService _createDialogService;
    /// <summary>
    /// Materialized once in the constructor, so the dialog always receives the same exporter list.
    /// </summary>
    private readonly IReadOnlyList<IBvasTableExporter> _exporters;
    private readonly IBvasBatchArchiveService _archiveService;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly ICurrentCompanyContext _companyContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;

    public ObservableCollection<BvasSubmissionBatch> Batches { get; } = new();

    public ObservableCollection<BvasSubmissionBatchItem> SelectedBatchItems { get; } = new();

    /// <summary>
    /// Changing the selection refreshes the enabled state of each of the five package commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ArchiveCommand), nameof(RestoreCommand), nameof(MarkSubmittedCommand), nameof(OpenFolderCommand), nameof(DeleteCommand))]
    private BvasSubmissionBatch? selectedBatch;

    public BvasSubmissionViewModel(
        IBvasSubmissionBatchRepository batchRepository,
        IBvasSubmissionCreateDialogService createDialogService,
        IEnumerable<IBvasTableExporter> exporters,
        IBvasBatchArchiveService archiveService,
        IApplicationSettingsStore settingsStore,
        ICurrentCompanyContext companyContext,
        ICurrentUserService currentUserService,
        IDialogService dialogService)
    {
        _batchRepository = batchRepository;
        _createDialogService = createDialogService;
        _exporters = exporters.ToList();
        _archiveService = archiveService;
        _settingsStore = settingsStore;
        _companyContext = companyContext;
        _currentUserService = currentUserService;
        _dialogService = dialogService;
        Title = "BVAS Veri Hazırla";
        CanGenerateBvasOutput = true;
    }

    public override Task InitializeAsync() => RefreshAsync();

    public override async Task RefreshAsync()
    {
        // The id is captured before the list is rebuilt so the same package can be reselected
        // afterwards. When that package is gone, or nothing was selected, the newest package is
        // taken, or null when the list is empty.
        var selectedId = SelectedBatch?.Id;
        IsBusy = true;
        BusyMessage = "Gönderimler yükleniyor...";
        try
        {
            var batches = await _batchRepository.GetAllAsync(_companyContext.CompanyId);
            Batches.Clear();
            foreach (var batch in batches.OrderByDescending(b => b.CreatedAtUtc))
                Batches.Add(batch);

            ItemCount = Batches.Count;
            SelectedBatch = Batches.FirstOrDefault(b => b.Id == selectedId) ?? Batches.FirstOrDefault();
            LastUpdateText = $"Son güncelleme: {DateTime.Now:dd.MM.yyyy HH:mm}";
            Status = ItemCount > 0 ? $"{ItemCount} gönderim" : "Henüz gönderim oluşturulmadı.";
        }
        catch (Exception ex)
        {
            Status = "Gönderimler yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedBatchChanged(BvasSubmissionBatch? value)
    {
        SelectedBatchItems.Clear();
        if (value is null)
            return;

        // Items are shown by table code in ordinal order, so '4.10' comes before '4.6' because '1'
        // sorts before '6'.
        foreach (var item in value.Items.OrderBy(i => i.TableCode, StringComparer.Ordinal))
            SelectedBatchItems.Add(item);
    }

    /// <summary>
    /// Asks for year, label and tables, then writes every chosen table into a new versioned folder
    /// and records the package. A failing table is recorded as an error item; the others still run.
    /// </summary>
    public override async Task GenerateBvasOutputAsync()
    {
        // Settings are read on each run, so a folder or active year changed in Parametreler
        // applies without reopening this screen.
        var settings = _settingsStore.Read();
        if (string.IsNullOrWhiteSpace(settings.BvasOutputFolderPath))
        {
            await _dialogService.ShowWarningAsync("CALRITIX BVAS", "Önce Parametreler ekranından BVAS Çıktı Klasörü seçilmeli.");
            return;
        }

        // A null request stops here, before any folder or record is created.
        var request = await _createDialogService.ShowAsync(settings.ActiveFiscalYear, _exporters);
        if (request is null)
            return;

        var companyId = _companyContext.CompanyId;
        IsBusy = true;
        BusyMessage = "BVAS tabloları oluşturuluyor...";
        try
        {
            // The version is asked per company and fiscal year. With version 3, year 2024 and
            // label '2024/Q1', the folder is <output>\2024\v3_2024_Q1, because SanitizeForPath
            // turns '/' into '_'.
            var version = await _batchRepository.GetNextVersionAsync(companyId, request.FiscalYear);
            var outputFolder = Path.Combine(
                settings.BvasOutputFolderPath,
                request.FiscalYear.ToString(CultureInfo.InvariantCulture),
                $"v{version}_{SanitizeForPath(request.PeriodLabel)}");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(outputFolder);

            var items = new List<BvasSubmissionBatchItem>();
            foreach (var exporter in request.Exporters)
            {
                BusyMessage = $"{exporter.TableCode} {exporter.TableName} oluşturuluyor...";
                // 4.8 takes the quarter, 4.6 the month; both through the same period argument.
                var period = exporter.TableCode switch
                {
                    "4.8" => request.Donem,
                    "4.6" => request.Ay,
                    _ => null
                };

                BvasExportResult result;
                try
                {
                    // No cancellation token is passed, so a started export cannot be cancelled
                    // from here.
                    result = await exporter.ExportAsync(request.FiscalYear, outputFolder, default, period);
                }
                catch (Exception ex)
                {
                    // An exception becomes an Error result for that table only. An exporter can
                    // also report Error itself through the returned status, and both kinds are
                    // counted below.
                    result = new BvasExportResult
                    {
                        TableCode = exporter.TableCode,
                        TableName = exporter.TableName,
                        Status = BvasSubmissionItemStatus.Error,
                        ErrorMessage = ex.Message
                    };
                }

                items.Add(new BvasSubmissionBatchItem
                {
                    TableCode = result.TableCode,
                    TableName = result.TableName,
                    FileName = result.FileName,
                    RowCount = result.RowCount,
                    Status = result.Status,
                    ErrorMessage = result.ErrorMessage,
                    GeneratedAtUtc = DateTime.UtcNow
                });
            }

            // The package is Failed only when every item failed: with 5 tables and 2 errors it is
            // Created with the note '2 tablo hatalı'. With no tables at all, 0 equals 0 and the
            // package is Failed.
            var failed = items.Count(i => i.Status == BvasSubmissionItemStatus.Error);
            // CreatedBy falls back to the operating-system account name when the current user
            // service has no user name.
            var batch = new BvasSubmissionBatch
            {
                FiscalYear = request.FiscalYear,
                PeriodLabel = request.PeriodLabel,
                Version = version,
                Status = failed == items.Count ? BvasSubmissionBatchStatus.Failed : BvasSubmissionBatchStatus.Created,
                BatchType = BvasSubmissionBatchType.Toplu,
                OutputFolderPath = outputFolder,
                CreatedBy = string.IsNullOrWhiteSpace(_currentUserService.UserName) ? Environment.UserName : _currentUserService.UserName,
                CreatedAtUtc = DateTime.UtcNow,
                Notes = failed > 0 ? $"{failed} tablo hatalı" : null
            };

            // The package row is created first to obtain its id, which is stamped on each item
            // before the items are stored.
            var batchId = await _batchRepository.CreateAsync(companyId, batch);
            foreach (var item in items)
                item.BatchId = batchId;
            await _batchRepository.AddItemsAsync(batchId, items);

            // Clearing the selection makes RefreshAsync fall back to the newest package instead of
            // restoring the old one. The next line then picks the new package by id, and keeps the
            // refresh's choice if that id is missing.
            SelectedBatch = null;
            await RefreshAsync();
            SelectedBatch = Batches.FirstOrDefault(b => b.Id == batchId) ?? SelectedBatch;
            // Set after RefreshAsync, which would otherwise overwrite it with the package count.
            Status = failed == 0
                ? $"v{version} gönderimi oluşturuldu ({items.Count} tablo)."
                : $"v{version} gönderimi oluşturuldu; {failed} tablo hatalı.";

            if (failed > 0)
            {
                var errors = string.Join("\n", items.Where(i => i.Status == BvasSubmissionItemStatus.Error)
                    .Select(i => $"{i.TableCode} {i.TableName}: {i.ErrorMessage}"));
                await _dialogService.ShowWarningAsync("CALRITIX BVAS", $"Bazı tablolar oluşturulamadı:\n\n{errors}");
            }
        }
        catch (Exception ex)
        {
            // Reached when the version lookup, folder creation or saving of the package throws;
            // exceptions from ExportAsync are caught inside the loop and never get here.
            Status = "Gönderim oluşturulamadı: " + ex.Message;
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", Status);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only a package not yet archived can be archived, and only an archived one can be restored
    /// (CanRestore).
    /// </summary>
    private bool CanArchive() => SelectedBatch is { IsArchived: false };

    /// <summary>Zips the package folder next to itself (the folder is removed) and marks it archived.</summary>
    [RelayCommand(CanExecute = nameof(CanArchive))]
    private async Task ArchiveAsync()
    {
        if (SelectedBatch is not { } batch)
            return;

        await RunOnBatchAsync(batch, "Arşivleniyor...", async () =>
        {
            // A missing folder is raised as an error so RunOnBatchAsync reports it, and the
            // archived flag stays unchanged.
            if (!Directory.Exists(batch.OutputFolderPath))
                throw new DirectoryNotFoundException($"Gönderim klasörü bulunamadı: {batch.OutputFolderPath}");

            // The flag is set only after the archive service returns, so a failed zip leaves the
            // record unarchived.
            await _archiveService.ArchiveAsync(batch.OutputFolderPath, batch.ArchiveZipPath);
            await _batchRepository.SetArchivedAsync(_companyContext.CompanyId, batch.Id, true);
        }, $"{batch.DisplayName} arşivlendi.");
    }

    private bool CanRestore() => SelectedBatch is { IsArchived: true };

    /// <summary>Unzips an archived package back into its folder and clears the archived mark.</summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync()
    {
        if (SelectedBatch is not { } batch)
            return;

        await RunOnBatchAsync(batch, "Arşivden çıkarılıyor...", async () =>
        {
            // Restoring needs the zip; a missing zip is reported and the record stays archived.
            if (!File.Exists(batch.ArchiveZipPath))
                throw new FileNotFoundException($"Arşiv dosyası bulunamadı: {batch.ArchiveZipPath}");

            await _archiveService.RestoreAsync(batch.ArchiveZipPath, batch.OutputFolderPath);
            await _batchRepository.SetArchivedAsync(_companyContext.CompanyId, batch.Id, false);
        }, $"{batch.DisplayName} arşivden çıkarıldı.");
    }

    /// <summary>
    /// Only a Created package can be marked; the command stays disabled for Failed and Submitted
    /// packages.
    /// </summary>
    private bool CanMarkSubmitted() => SelectedBatch is { Status: BvasSubmissionBatchStatus.Created };

    [RelayCommand(CanExecute = nameof(CanMarkSubmitted))]
    private async Task MarkSubmittedAsync()
    {
        if (SelectedBatch is not { } batch)
            return;

        var confirm = await _dialogService.ShowQuestionAsync("CALRITIX BVAS", $"{batch.DisplayName} gönderildi olarak işaretlensin mi?", "İşaretle", "Vazgeç");
        // Anything but Yes cancels, including closing the question box, which DialogService maps
        // to No.
        if (confirm != MessageDialogResult.Yes)
            return;

        await RunOnBatchAsync(batch, "Güncelleniyor...",
            () => _batchRepository.UpdateStatusAsync(_companyContext.CompanyId, batch.Id, BvasSubmissionBatchStatus.Submitted),
            $"{batch.DisplayName} gönderildi olarak işaretlendi.");
    }

    private bool HasSelectedBatch() => SelectedBatch is not null;

    [RelayCommand(CanExecute = nameof(HasSelectedBatch))]
    private async Task OpenFolderAsync()
    {
        if (SelectedBatch is not { } batch)
            return;

        // Prefers the package folder, then the folder that holds the zip, so archived packages can
        // still be opened; when neither is on disk, a warning is shown.
        var target = Directory.Exists(batch.OutputFolderPath)
            ? batch.OutputFolderPath
            : File.Exists(batch.ArchiveZipPath) ? Path.GetDirectoryName(batch.ArchiveZipPath) : null;
        if (target is null)
        {
            await _dialogService.ShowWarningAsync("CALRITIX BVAS", $"Gönderim klasörü bulunamadı:\n{batch.OutputFolderPath}");
            return;
        }

        // UseShellExecute is needed for the operating-system shell to open a folder path; its
        // default in .NET is false.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>Removes the package record together with its folder or zip on disk.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedBatch))]
    private async Task DeleteAsync()
    {
        if (SelectedBatch is not { } batch)
            return;

        var confirm = await _dialogService.ShowWarningConfirmAsync(
            "CALRITIX BVAS",
            $"{batch.DisplayName} gönderimi ve çıktı dosyaları silinsin mi?\n\n{batch.OutputFolderPath}",
            "Sil",
            "Vazgeç");
        if (confirm != MessageDialogResult.Yes)
            return;

        await RunOnBatchAsync(batch, "Siliniyor...", async () =>
        {
            // The record is deleted before the files, so a file error is reported after the record
            // is already gone. Whichever of the folder and the zip exists is removed.
            await _batchRepository.DeleteAsync(_companyContext.CompanyId, batch.Id);
            if (Directory.Exists(batch.OutputFolderPath))
                Directory.Delete(batch.OutputFolderPath, recursive: true);
            if (File.Exists(batch.ArchiveZipPath))
                File.Delete(batch.ArchiveZipPath);
        }, $"{batch.DisplayName} silindi.");
    }

    /// <summary>
    /// Shared wrapper for the package commands. On failure it shows the error and returns without
    /// refreshing. On success it refreshes the list and then sets successStatus, which must come
    /// after RefreshAsync because RefreshAsync overwrites Status.
    /// </summary>
    private async Task RunOnBatchAsync(BvasSubmissionBatch batch, string busyMessage, Func<Task> action, string successStatus)
    {
        IsBusy = true;
        BusyMessage = busyMessage;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Busy is cleared before the modal error box so the busy state does not stay up while
            // the box is open; finally clears it again.
            IsBusy = false;
            Status = $"{batch.DisplayName}: {ex.Message}";
            await _dialogService.ShowErrorAsync("CALRITIX BVAS", Status);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshAsync();
        Status = successStatus;
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_', so 'Q1/Q2' becomes
    /// 'Q1_Q2'.
    /// </summary>
    private static string SanitizeForPath(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
