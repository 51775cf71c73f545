/*
 * A WPF view model for browsing backup history. It lists backups grouped by run, downloads or
 * decrypts them, restores a full or incremental chain into a folder, and moves backups to and from
 * a held list or purges them permanently. Searches either ask the explorer service with a query
 * or, in held mode, fetch every held item and filter it locally. The results are rebuilt into
 * AllRows and the Runs groups. Checkbox selection on rows drives the CanExecute of most commands.
 * The Is*ing flags form one busy state that blocks overlapping download, restore, decrypt, purge
 * and unhold operations.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Text.Json;
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Explorer;
using Calritix.Backup.Application.Restore;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Paths;
using Calritix.Backup.Shared.Security;
using Calritix.Backup.Shared.Storage;
using Calritix.Backup.Ui.Backup;
using Calritix.Backup.Ui.Explorer;
using Calritix.Backup.Ui.Settings;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Localization;
using Calritix.Platform.Common.Mvvm;
using Calritix.Platform.MessageBox.Ui;

namespace Calritix.Backup.Ui.ViewModels;

/// <summary>
/// The view model owns the row objects it builds in SearchAsync. It subscribes to their
/// PropertyChanged events and unsubscribes before each rebuild. Selection state therefore lives on
/// the rows, and the counts and summaries are computed from AllRows on demand.
/// </summary>
public sealed class BackupExplorerViewModel : ViewModelBase
{
    /// <summary>
    /// Quiet period after the last SourceFilter keystroke before a search runs. The other filters
    /// search at once.
    /// </summary>
    private static readonly TimeSpan FilterDebounceDelay = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// Web defaults use camelCase, case-insensitive property names when the chain manifest JSON
    /// inside an artifact zip is read.
    /// </summary>
    private static readonly JsonSerializerOptions ChainManifestJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IBackupExplorerService backupExplorerService;
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly IBackupRestorePlanner restorePlanner;
    private readonly IConfigurationEditorDialogService dialogService;
    private readonly IDownloadedFileRansomwareScanner downloadedFileRansomwareScanner;
    private BackupExplorerRunGroup? selectedRun;
    private DateTime? startedAfter;
    private DateTime? startedBefore;
    private BackupExplorerProviderFilterOption selectedProviderFilter;
    /// <summary>
    /// Token source for the pending debounced search. It is replaced on every keystroke, and the
    /// previous one is cancelled, so at most one delayed search is waiting.
    /// </summary>
    private CancellationTokenSource? filterDebounceCts;
    private bool isDownloading;
    private BackupExplorerRow? selectedDetailRow;
    private bool isRestoringToFolder;
    private bool isDecryptingDownloadedFiles;
    private readonly IWindowsBackupServiceController windowsServiceController;
    private bool isStartingWindowsService;
    private readonly IBackupRetentionHoldPurger retentionHoldPurger;
    /// <summary>
    /// Switches the screen between the normal explorer and the held-backups list. It changes the
    /// data source in SearchAsync, the meaning of PurgeNowCommand, and the titles and tooltips.
    /// </summary>
    private bool isHeldMode;
    private bool isPurgingNow;
    private bool isRestoringFromHold;
    /// <summary>
    /// Zip entry holding the chain manifest. It is read for the list of deleted paths, and
    /// everything under the directory prefix below is never extracted.
    /// </summary>
    private const string ChainManifestEntryName = ".chrono-backup/chain-manifest.json";
    private const string ChainManifestDirectoryPrefix = ".chrono-backup/";

    public BackupExplorerViewModel(IBackupExplorerService backupExplorerService, IBackupServiceControlClient serviceControlClient, IBackupRestorePlanner restorePlanner, IConfigurationEditorDialogService dialogService, IDownloadedFileRansomwareScanner downloadedFileRansomwareScanner, IWindowsBackupServiceController windowsServiceController, IBackupRetentionHoldPurger retentionHoldPurger)
    {
        this.backupExplorerService = backupExplorerService;
        this.serviceControlClient = serviceControlClient;
        this.restorePlanner = restorePlanner;
        this.dialogService = dialogService;
        this.downloadedFileRansomwareScanner = downloadedFileRansomwareScanner;
        this.windowsServiceController = windowsServiceController;
        this.retentionHoldPurger = retentionHoldPurger;
        // Each CanExecute predicate reads live state. The property setters and
        // RaiseSelectionChanged must call RaiseCanExecuteChanged whenever that state changes,
        // otherwise buttons stay stale.
        RefreshCommand = new AsyncRelayCommand(SearchAsync);
        SelectAllDetailsCommand = new RelayCommand(SelectAllDetails, () => SelectedRun?.Details.Any(row => !row.IsSelected) == true);
        DeselectAllDetailsCommand = new RelayCommand(DeselectAllDetails, () => SelectedRun?.Details.Any(row => row.IsSelected) == true);
        ClearAllSelectionsCommand = new RelayCommand(ClearAllSelections, () => HasSelectedDetails);
        // Download needs a selection, no other operation running, and a reachable service.
        // DecryptDownloadedFilesCommand works on local files, so it only checks IsBusy.
        DownloadCommand = new AsyncRelayCommand(DownloadSelectedAsync, () => HasSelectedDetails && !IsBusy && IsServiceReachable);
        StartWindowsServiceCommand = new AsyncRelayCommand(StartWindowsServiceAsync, () => !IsStartingWindowsService && !IsServiceReachable);
        // Restore to folder needs exactly one checked row across all runs, and that row must allow
        // folder restore.
        RestoreToFolderCommand = new AsyncRelayCommand(RestoreToFolderAsync, () => SingleSelectedDetailRow?.CanRestoreToFolder == true && !IsBusy && IsServiceReachable);
        DecryptDownloadedFilesCommand = new AsyncRelayCommand(DecryptDownloadedFilesAsync, () => !IsBusy);
        PurgeNowCommand = new AsyncRelayCommand(DeleteOrPurgeSelectedDetailRowAsync, () => HasSelectedDetails && !IsBusy);
        RestoreFromHoldCommand = new AsyncRelayCommand(RestoreFromHoldAsync, () => IsHeldMode && HasSelectedDetails && !IsBusy);
        // The first option has a null Value and means "all providers". One option follows for each
        // StorageProviderKind value, so there are always enum-count plus one options.
        ProviderFilterOptions = new[] { new BackupExplorerProviderFilterOption("Tümü", null) }.Concat(Enum.GetValues<StorageProviderKind>().Select(kind => new BackupExplorerProviderFilterOption(kind.GetDisplayName(), kind))).ToArray();
        // The backing field is assigned directly so that construction does not start a search
        // through the property setter.
        selectedProviderFilter = ProviderFilterOptions[0];
    }

    /// <summary>
    /// A flat list of every row in every run. It is the source for all selection counts and for the
    /// rows the commands act on, including rows outside SelectedRun.
    /// </summary>
    private List<BackupExplorerRow> AllRows { get; } = [];

    public ObservableCollection<BackupExplorerRunGroup> Runs { get; } = [];

    public AsyncRelayCommand RefreshCommand { get; }

    public RelayCommand SelectAllDetailsCommand { get; }

    public RelayCommand DeselectAllDetailsCommand { get; }

    public RelayCommand ClearAllSelectionsCommand { get; }

    public AsyncRelayCommand DownloadCommand { get; }

    public AsyncRelayCommand RestoreToFolderCommand { get; }

    public AsyncRelayCommand DecryptDownloadedFilesCommand { get; }

    public AsyncRelayCommand PurgeNowCommand { get; }

    public AsyncRelayCommand RestoreFromHoldCommand { get; }

    /// <summary>
    /// The delete button acts differently by mode: a permanent purge in held mode, otherwise a move
    /// to the held list.
    /// </summary>
    public string PurgeButtonToolTip => IsHeldMode ? "Şimdi Tamamen Sil" : "Sil (Silinmiş Yedekler'e Taşı)";

    public AsyncRelayCommand StartWindowsServiceCommand { get; }

    public IReadOnlyList<BackupExplorerProviderFilterOption> ProviderFilterOptions { get; }

    public string SourceFilter
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                // Typing only schedules a debounced search. Each change within 350 ms cancels the
                // earlier pending one.
                ScheduleFilteredSearch();
            }
        }
    } = string.Empty;

    public BackupExplorerProviderFilterOption SelectedProviderFilter
    {
        get => selectedProviderFilter;
        set
        {
            if (SetProperty(ref selectedProviderFilter, value))
            {
                // Provider and date changes start a search at once without awaiting it. The
                // returned task is discarded, so the setter returns immediately.
                _ = SearchAsync();
            }
        }
    }

    public DateTime? StartedAfter
    {
        get => startedAfter;
        set
        {
            if (SetProperty(ref startedAfter, value))
            {
                _ = SearchAsync();
            }
        }
    }

    public DateTime? StartedBefore
    {
        get => startedBefore;
        set
        {
            if (SetProperty(ref startedBefore, value))
            {
                _ = SearchAsync();
            }
        }
    }

    public BackupExplorerRunGroup? SelectedRun
    {
        get => selectedRun;
        set
        {
            if (SetProperty(ref selectedRun, value))
            {
                // Select-all and deselect-all act only on the current run's rows, so their
                // availability depends on which run is selected.
                SelectAllDetailsCommand.RaiseCanExecuteChanged();
                DeselectAllDetailsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public BackupExplorerRow? SelectedDetailRow
    {
        get => selectedDetailRow;
        set => SetProperty(ref selectedDetailRow, value);
    }

    /// <summary>
    /// Counts checked rows across all runs, not just the visible one. Two checked rows in different
    /// runs give null and disable folder restore.
    /// </summary>
    private BackupExplorerRow? SingleSelectedDetailRow =>
        AllRows.Count(row => row.IsSelected) == 1 ? AllRows.First(row => row.IsSelected) : null;

    public bool HasSelectedDetails => AllRows.Any(row => row.IsSelected);

    public int SelectedDetailsCount => AllRows.Count(row => row.IsSelected);

    public string SelectedDetailsSummary
    {
        get
        {
            BackupExplorerRow[] selections = [.. AllRows.Where(row => row.IsSelected)];
            if (selections.Length == 0)
            {
                return "İndirmek için henüz seçim yapılmadı.";
            }

            // Run IDs are compared case-insensitively. For example, 5 checked files from runs "A",
            // "a" and "B" count as 2 runs.
            int distinctWorkCount = selections.Select(row => row.RunId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            return $"{distinctWorkCount} işten {selections.Length} dosya indirmek için seçildi.";
        }
    }

    public string StatusMessage
    {
        get;
        private set => SetProperty(ref field, value);
    } = "Yedek arşivi yüklenmedi.";

    /// <summary>
    /// Starts true so that commands are enabled before any reachability check. It is set false when
    /// a configuration fetch returns null.
    /// </summary>
    public bool IsServiceReachable
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                // Only the commands that talk to the service depend on reachability.
                // StartWindowsServiceCommand is offered only while the service is unreachable.
                DownloadCommand.RaiseCanExecuteChanged();
                RestoreToFolderCommand.RaiseCanExecuteChanged();
                StartWindowsServiceCommand.RaiseCanExecuteChanged();
            }
        }
    } = true;

    public bool IsStartingWindowsService
    {
        get => isStartingWindowsService;
        private set
        {
            if (SetProperty(ref isStartingWindowsService, value))
            {
                StartWindowsServiceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string WindowsServiceActionMessage
    {
        get;
        private set => SetProperty(ref field, value);
    } = string.Empty;

    public bool IsDownloading
    {
        get => isDownloading;
        private set
        {
            if (SetProperty(ref isDownloading, value))
            {
                // IsBusy and BusyMessage are computed, so every busy flag setter must raise them
                // itself, along with the commands that check !IsBusy.
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(BusyMessage));
                DownloadCommand.RaiseCanExecuteChanged();
                RestoreToFolderCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsRestoringToFolder
    {
        get => isRestoringToFolder;
        private set
        {
            if (SetProperty(ref isRestoringToFolder, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(BusyMessage));
                DownloadCommand.RaiseCanExecuteChanged();
                RestoreToFolderCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsDecryptingDownloadedFiles
    {
        get => isDecryptingDownloadedFiles;
        private set
        {
            if (SetProperty(ref isDecryptingDownloadedFiles, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(BusyMessage));
                DownloadCommand.RaiseCanExecuteChanged();
                RestoreToFolderCommand.RaiseCanExecuteChanged();
                DecryptDownloadedFilesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsPurgingNow
    {
        get => isPurgingNow;
        private set
        {
            if (SetProperty(ref isPurgingNow, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(BusyMessage));
                DownloadCommand.RaiseCanExecuteChanged();
                RestoreToFolderCommand.RaiseCanExecuteChanged();
                PurgeNowCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsRestoringFromHold
    {
        get => isRestoringFromHold;
        private set
        {
            if (SetProperty(ref isRestoringFromHold, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(BusyMessage));
                DownloadCommand.RaiseCanExecuteChanged();
                RestoreToFolderCommand.RaiseCanExecuteChanged();
                PurgeNowCommand.RaiseCanExecuteChanged();
                RestoreFromHoldCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsHeldMode
    {
        get => isHeldMode;
        private set
        {
            if (SetProperty(ref isHeldMode, value))
            {
                // ScreenTitle and PurgeButtonToolTip are computed from IsHeldMode, so they are
                // raised here.
                OnPropertyChanged(nameof(ScreenTitle));
                OnPropertyChanged(nameof(PurgeButtonToolTip));
                PurgeNowCommand.RaiseCanExecuteChanged();
                RestoreFromHoldCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ScreenTitle => IsHeldMode ? "Silinmis Yedekler" : "Yedek Gezgini";

    /// <summary>
    /// A single busy state combines all five long-running operations. While any of them runs, the
    /// others stay disabled.
    /// </summary>
    public bool IsBusy => IsDownloading || IsRestoringToFolder || IsDecryptingDownloadedFiles || IsPurgingNow || IsRestoringFromHold;

    /// <summary>
    /// Earlier flags take precedence when more than one is set. Downloading is the fallback text,
    /// used when none of the other flags is set.
    /// </summary>
    public string BusyMessage => IsRestoringToFolder ? "Lütfen bekleyiniz, klasöre geri yükleniyor..." : IsDecryptingDownloadedFiles ? "Lütfen bekleyiniz, seçilen dosyaların şifresi çözülüyor..." : IsPurgingNow ? (IsHeldMode ? "Lütfen bekleyiniz, yedek kalıcı olarak siliniyor..." : "Lütfen bekleyiniz, yedek 'Silinmiş Yedekler'e taşınıyor...") : IsRestoringFromHold ? "Lütfen bekleyiniz, yedek 'Silinmiş Yedekler'den geri alınıyor..." : "Lütfen bekleyiniz, yedekler indiriliyor...";

    public void SetServiceReachable(bool reachable)
    {
        IsServiceReachable = reachable;
    }

    /// <summary>
    /// Switching modes clears every checkbox, so a selection made in one list cannot be acted on in
    /// the other. Setting the same mode again does nothing.
    /// </summary>
    public void SetHeldMode(bool heldMode)
    {
        if (IsHeldMode == heldMode)
        {
            return;
        }

        IsHeldMode = heldMode;
        ClearAllSelections();
    }

    /// <summary>
    /// After the controller reports its result, it probes the service by fetching configuration. A
    /// non-null configuration marks it reachable and re-enables the service commands. The starting
    /// flag is reset even if either call throws.
    /// </summary>
    private async Task StartWindowsServiceAsync(CancellationToken cancellationToken)
    {
        IsStartingWindowsService = true;
        WindowsServiceActionMessage = "Servis başlatılıyor…";
        try
        {
            WindowsServiceActionResult result = await windowsServiceController.StartAsync(cancellationToken).ConfigureAwait(true);
            WindowsServiceActionMessage = result.Message;
            var configuration = await serviceControlClient.GetConfigurationAsync(cancellationToken).ConfigureAwait(true);
            IsServiceReachable = configuration is not null;
        }
        finally
        {
            IsStartingWindowsService = false;
        }
    }

    /// <summary>
    /// Rebuilds Runs and AllRows from the current filters. It keeps checked rows (by ObjectKey) and
    /// the selected run (by RunId) when they still appear in the new results.
    /// </summary>
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyCollection<BackupExplorerItem> items;
        if (IsHeldMode)
        {
            // Held items are fetched in full and filtered here with the same provider,
            // source-substring and date-range rules. No Take limit applies to this branch.
            IReadOnlyCollection<BackupExplorerItem> allHeldItems = await this.backupExplorerService.ListHeldAsync(cancellationToken).ConfigureAwait(true);
            DateTimeOffset? startedAfter = ResolveStartedAfter();
            DateTimeOffset? startedBefore = ResolveStartedBefore();
            items = [.. allHeldItems.Where(item => !SelectedProviderFilter.Value.HasValue || item.TargetProvider == SelectedProviderFilter.Value.Value).Where(item => string.IsNullOrWhiteSpace(SourceFilter) || item.SourceName.Contains(SourceFilter, StringComparison.OrdinalIgnoreCase)).Where(item => !startedAfter.HasValue || item.StartedAt >= startedAfter.Value).Where(item => !startedBefore.HasValue || item.StartedAt <= startedBefore.Value)];
        }
        else
        {
            string sourceFilter = SourceFilter;
            StorageProviderKind? selectedProvider = SelectedProviderFilter.Value;
            DateTimeOffset? startedAfter = ResolveStartedAfter();
            DateTimeOffset? startedBefore = ResolveStartedBefore();
            // Normal mode sends the filters to the service, capped at 200 items. The run-status
            // filter is always left open.
            var query = new BackupExplorerQuery(null, sourceFilter, TargetProvider: selectedProvider, RunStatus: null, StartedAfter: startedAfter, StartedBefore: startedBefore, Take: 200);
            items = await this.backupExplorerService.SearchAsync(query, cancellationToken).ConfigureAwait(true);
        }

        string? previousSelectedRunId = SelectedRun?.RunId;
        // Checked state is captured by ObjectKey, case-insensitively, before the rows are
        // discarded, so a refresh does not lose the user's selection.
        var previouslySelected = new HashSet<string>(AllRows.Where(row => row.IsSelected).Select(row => row.ObjectKey), StringComparer.OrdinalIgnoreCase);

        foreach (BackupExplorerRow oldRow in AllRows)
        {
            // Handlers are detached from the old rows so that discarded rows no longer raise
            // selection changes into this view model.
            oldRow.PropertyChanged -= OnRowPropertyChanged;
        }

        Runs.Clear();
        AllRows.Clear();
        // Runs are ordered newest first by the latest StartedAt among their items, and rows within
        // a run by source name. The run header is taken from the group's first item.
        foreach (IGrouping<string, BackupExplorerItem> runGroup in items.GroupBy(item => item.RunId).OrderByDescending(group => group.Max(item => item.StartedAt)))
        {
            BackupExplorerItem first = runGroup.First();
            BackupExplorerRow[] rows = runGroup.Select(CreateRow).OrderBy(row => row.SourceName, StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (BackupExplorerRow row in rows)
            {
                // IsSelected is restored before the handler is attached, so restoring selection
                // raises no per-row events. A single RaiseSelectionChanged at the end updates
                // everything.
                row.IsSelected = previouslySelected.Contains(row.ObjectKey);
                row.PropertyChanged += OnRowPropertyChanged;
                AllRows.Add(row);
            }

            Runs.Add(new BackupExplorerRunGroup(first.RunId, first.StartedAt.LocalDateTime.ToString("g"), BackupRunTextFormatter.FormatStatus(first.RunStatus), string.IsNullOrWhiteSpace(first.JobName) ? "-" : first.JobName!, rows));
        }

        BackupExplorerRunGroup? reselected = previousSelectedRunId is null
            ? null
            : Runs.FirstOrDefault(run => string.Equals(run.RunId, previousSelectedRunId, StringComparison.OrdinalIgnoreCase));

        // Falls back to the first (newest) run when the previous run is gone or none was selected.
        // With no results, SelectedRun becomes null.
        SelectedRun = reselected ?? Runs.FirstOrDefault();
        StatusMessage = $"{Runs.Count} çalıştırma, {AllRows.Count} yedek listelendi.";
        RaiseSelectionChanged();
    }

    private void ScheduleFilteredSearch()
    {
        // Cancelling the earlier source makes its pending Task.Delay throw, so only the newest
        // keystroke's search survives. For example, three keystrokes 100 ms apart lead to one
        // search, 350 ms after the third.
        filterDebounceCts?.Cancel();
        var cts = new CancellationTokenSource();
        filterDebounceCts = cts;

        _ = RunDebouncedSearchAsync(cts);
    }

    private async Task RunDebouncedSearchAsync(CancellationTokenSource cts)
    {
        try
        {
            // The same token covers the search itself, so a newer keystroke also cancels a search
            // already in flight.
            await Task.Delay(FilterDebounceDelay, cts.Token).ConfigureAwait(true);
            await SearchAsync(cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Only the run that still owns the field clears it. A cancelled older run must not
            // null out the source that a newer keystroke installed.
            if (ReferenceEquals(filterDebounceCts, cts))
            {
                filterDebounceCts = null;
            }
        }
    }

    private void SelectAllDetails()
    {
        if (SelectedRun is null)
        {
            return;
        }

        foreach (BackupExplorerRow row in SelectedRun.Details)
        {
            // Each assignment raises the row's PropertyChanged, and OnRowPropertyChanged then
            // refreshes the counts and commands for every row.
            row.IsSelected = true;
        }
    }

    private void DeselectAllDetails()
    {
        if (SelectedRun is null)
        {
            return;
        }

        foreach (BackupExplorerRow row in SelectedRun.Details)
        {
            row.IsSelected = false;
        }
    }

    private void ClearAllSelections()
    {
        foreach (BackupExplorerRow row in AllRows)
        {
            row.IsSelected = false;
        }
    }

    /// <summary>
    /// Reacts only to checkbox changes on rows. Other row property changes do not affect
    /// selection-dependent state.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BackupExplorerRow.IsSelected))
        {
            return;
        }

        RaiseSelectionChanged();
        SelectAllDetailsCommand.RaiseCanExecuteChanged();
        DeselectAllDetailsCommand.RaiseCanExecuteChanged();
        ClearAllSelectionsCommand.RaiseCanExecuteChanged();
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(HasSelectedDetails));
        OnPropertyChanged(nameof(SelectedDetailsCount));
        OnPropertyChanged(nameof(SelectedDetailsSummary));
        DownloadCommand.RaiseCanExecuteChanged();
        RestoreToFolderCommand.RaiseCanExecuteChanged();
        PurgeNowCommand.RaiseCanExecuteChanged();
        RestoreFromHoldCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Downloads every checked downloadable row into the download folder layout. It prompts for
    /// archive passwords as needed, optionally scans results, and records a restore plan for each
    /// success.
    /// </summary>
    private async Task DownloadSelectedAsync(CancellationToken cancellationToken)
    {
        // Rows that cannot be downloaded are dropped silently, so the success count is measured
        // against this filtered array, not against all checked rows.
        BackupExplorerRow[] selectedRows = [.. AllRows.Where(row => row.IsSelected && row.CanDownload)];
        if (selectedRows.Length == 0)
        {
            StatusMessage = "İndirmek için en az bir yedek seçmelisin.";
            return;
        }

        var distinctWorkCount = selectedRows.Select(row => row.RunId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Checked rows can come from several runs because selection survives refreshes and run
        // changes. The user confirms the combined list, and No is the default answer.
        if (distinctWorkCount > 1)
        {
            var workList = string.Join(Environment.NewLine, selectedRows.Select(row => $"• {row.StartedAt} - {row.SourceName} ({row.SourceType}) → {row.TargetName}"));
            if (AppMessageBox.Show($"Birden fazla çalıştırmadan toplam {selectedRows.Length} dosya seçili - bazıları önceki bir seçimden kalmış olabilir:\n\n{workList}\n\nBu listeyle indirmeye devam edilsin mi?", caption: "Chrono Backup", buttons: System.Windows.MessageBoxButton.YesNo, image: System.Windows.MessageBoxImage.Question, defaultResult: System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            {
                StatusMessage = "İndirme iptal edildi - seçimi gözden geçirip tekrar deneyin (\"Seçimi Temizle\" ile sıfırlayabilirsiniz).";
                return;
            }
        }

        // A null configuration is treated as the service being down. This also turns
        // IsServiceReachable off, which disables the service-bound commands.
        var configuration = await serviceControlClient.GetConfigurationAsync(cancellationToken).ConfigureAwait(true);
        if (configuration is null)
        {
            IsServiceReachable = false;
            StatusMessage = "İndirme başlatılamadı: Yedekleme servisi çalışmıyor.";
            return;
        }

        // The download password gate applies only when a download password hash is configured.
        // Failing or cancelling verification stops before anything is downloaded.
        if (BackupPasswordHasher.IsConfigured(configuration.Security.Download) && !dialogService.VerifyPassword(configuration.Security.Download, "Yedek İndirme", "İndirmeye devam etmek için indirme parolasını girin."))
        {
            StatusMessage = "İndirme iptal edildi - parola doğrulanamadı.";
            return;
        }

        var succeeded = 0;
        var failures = new List<string>();
        var succeededDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scanBeforeRestore = configuration.RansomwareProtection.ScanBeforeRestoreEnabled;
        var suspiciousFindings = new List<string>();
        this.IsDownloading = true;
        try
        {
            // The last password that decrypted a file is tried first on each later row. This
            // avoids repeated prompts when several backups share one password.
            string? lastWorkingUserPassword = null;
            foreach (BackupExplorerRow row in selectedRows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destinationFilePath = CreateDefaultDownloadFilePath(row);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);
                var command = new BackupServiceDownloadCommand(row.TargetId, row.ObjectKey, destinationFilePath, Overwrite: true, RequestedBy: Environment.UserName, ExpectedSha256Checksum: row.Sha256Checksum);
                var result = await this.serviceControlClient.DownloadAsync(command, cancellationToken).ConfigureAwait(true);
                // The service reports PasswordRequired after fetching the file. The retry sets
                // ReuseDownloadedFile, so the already downloaded file is decrypted instead of
                // fetched again.
                if (result.Status == BackupServiceCommandStatus.PasswordRequired && lastWorkingUserPassword is not null)
                {
                    command = command with { ReuseDownloadedFile = true, DecryptionPassword = lastWorkingUserPassword };
                    result = await this.serviceControlClient.DownloadAsync(command, cancellationToken).ConfigureAwait(true);
                }

                var keptEncrypted = false;
                // Prompts until the service accepts the download or fails for another reason. A
                // wrong password returns PasswordRequired again and re-prompts with the service's
                // message.
                while (result.Status == BackupServiceCommandStatus.PasswordRequired)
                {
                    DecryptionPromptResult prompt = this.dialogService.PromptDecryptionPassword($"{row.SourceName} - {Path.GetFileName(destinationFilePath)}", result.Message);
                    if (prompt.Choice == DecryptionPromptChoice.Cancel)
                    {
                        // Cancelling removes the still-encrypted file already written to the
                        // destination. A synthetic Cancelled result makes the row count as a
                        // failure.
                        TryDeleteFile(destinationFilePath);
                        result = new BackupServiceCommandResult(false, "Şifreli yedek için parola girilmedi, indirme iptal edildi.", ResultCode: BackupServiceCommandStatus.Cancelled);
                        break;
                    }

                    keptEncrypted = prompt.Choice == DecryptionPromptChoice.KeepEncrypted;
                    // KeepEncrypted sends no password and asks the service to leave the file as it
                    // is. Such files are neither remembered for password reuse nor scanned.
                    command = command with { ReuseDownloadedFile = true, KeepEncrypted = keptEncrypted, DecryptionPassword = keptEncrypted ? null : prompt.Password };
                    result = await this.serviceControlClient.DownloadAsync(command, cancellationToken).ConfigureAwait(true);
                    if (result.Accepted && !keptEncrypted)
                    {
                        lastWorkingUserPassword = prompt.Password;
                    }
                }

                if (!result.Accepted)
                {
                    // For unreachable-service failures, the client's last connection detail is
                    // appended to the message when there is one.
                    var reachabilityDescription = result.Status == BackupServiceCommandStatus.ServiceUnreachable && !string.IsNullOrWhiteSpace(this.serviceControlClient.LastConnectionFailureDetail) ? $"{result.Message} (Teknik detay: {this.serviceControlClient.LastConnectionFailureDetail})" : result.Message;
                    failures.Add($"{row.SourceName}: {reachabilityDescription}");
                }
                else
                {
                    succeeded++;
                    // The service may report a path other than the requested one. Both the folder
                    // to open and the scan and plan targets use the reported path when present.
                    var actualFilePath = result.ResultFilePath ?? destinationFilePath;
                    succeededDirectories.Add(Path.GetDirectoryName(actualFilePath)!);
                    if (scanBeforeRestore && !keptEncrypted)
                    {
                        try
                        {
                            // Scanning runs only when the configuration enables
                            // scan-before-restore. Any scan error other than cancellation is
                            // ignored, so the remaining rows still download.
                            RansomwareScanResult scan = await this.downloadedFileRansomwareScanner.ScanAsync(actualFilePath, configuration.RansomwareProtection, cancellationToken).ConfigureAwait(true);
                            if (scan.IsSuspicious)
                            {
                                suspiciousFindings.Add($"{row.SourceName}: {string.Join(" ", scan.Reasons)}");
                            }
                        }
                        catch (Exception exception) when (exception is not OperationCanceledException)
                        {
                        }
                    }

                    try
                    {
                        // A restore plan is recorded for each successful download. Planner errors
                        // do not fail the download.
                        this.restorePlanner.CreatePlan(new BackupRestorePlanRequest(row.ObjectKey, actualFilePath, row.SourceName, row.TargetName));
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An unexpected error ends the whole batch. The status summary and the result dialog
            // are skipped, and only the error dialog appears.
            this.dialogService.ShowError($"İndirme sırasında beklenmeyen bir hata oluştu: {exception.Message}", "İndirme Başarısız");
            return;
        }
        finally
        {
            this.IsDownloading = false;
        }

        // The summary counts against the filtered rows. For example, 3 rows with one failure read
        // "2/3" followed by the joined failure messages.
        StatusMessage = failures.Count == 0 ? $"{succeeded}/{selectedRows.Length} yedek indirildi." : $"{succeeded}/{selectedRows.Length} yedek indirildi. Başarısız: {string.Join("; ", failures)}";
        ShowDownloadResultDialog(succeeded, selectedRows.Length, failures, succeededDirectories);
        if (suspiciousFindings.Count > 0)
        {
            // The suspicious-findings warning comes after the result dialog, and only when the
            // scan flagged at least one file.
            ShowRansomwareScanWarningDialog(suspiciousFindings);
        }
    }

    /// <summary>
    /// Restores one checked file backup into a user-chosen folder. If it is an incremental, the
    /// chain from its full backup is resolved, every artifact is downloaded to a temporary folder,
    /// the user picks items, and the artifacts are extracted oldest first.
    /// </summary>
    private async Task RestoreToFolderAsync(CancellationToken cancellationToken)
    {
        if (SingleSelectedDetailRow is not { CanRestoreToFolder: true } selectedRow)
        {
            StatusMessage = "Klasöre geri yüklemek için checkbox ile TEK bir dosya yedeği seçmelisin.";
            return;
        }

        var configuration = await this.serviceControlClient.GetConfigurationAsync(cancellationToken).ConfigureAwait(true);
        if (configuration is null)
        {
            IsServiceReachable = false;
            StatusMessage = "Geri yükleme başlatılamadı: Yedekleme servisi çalışmıyor.";
            return;
        }

        if (BackupPasswordHasher.IsConfigured(configuration.Security.Download) && !this.dialogService.VerifyPassword(configuration.Security.Download, "Klasöre Geri Yükle", "Geri yüklemeye devam etmek için indirme parolasını girin."))
        {
            StatusMessage = "Geri yükleme iptal edildi - parola doğrulanamadı.";
            return;
        }

        var destinationFolder = this.dialogService.SelectFolder("Geri yüklenecek klasörü seçin");
        if (string.IsNullOrWhiteSpace(destinationFolder))
        {
            return;
        }

        IReadOnlyList<(string RunId, string TargetId, string ObjectKey, string SourceLabel, string? ExpectedSha256Checksum)> chainLinks;
        // Full backups, and incrementals without a parent run, restore from their own artifact
        // alone.
        if (selectedRow.ArtifactKind != FileBackupArtifactKind.Incremental || string.IsNullOrWhiteSpace(selectedRow.ParentRunId))
        {
            chainLinks = [(selectedRow.RunId, selectedRow.TargetId, selectedRow.ObjectKey, selectedRow.SourceName, selectedRow.Sha256Checksum)];
        }
        else
        {
            // The explorer service returns the chain links in order. The labels and the extraction
            // loop treat the first link as the full backup and later links as incrementals.
            IReadOnlyCollection<BackupExplorerItem> resolvedChain = await this.backupExplorerService.ResolveRestoreChainAsync(new BackupRestoreChainQuery(selectedRow.TargetId, selectedRow.SourceName, selectedRow.StartedAtRaw, selectedRow.ArtifactKind, selectedRow.ParentRunId), cancellationToken).ConfigureAwait(true);
            if (resolvedChain.Count == 0)
            {
                AppMessageBox.Show("Bu artımsal yedeğin bağlı olduğu Tam yedek geçmişte bulunamadı (saklama süresi dolup silinmiş olabilir) - zincir geri yüklenemedi.", "Chrono Backup", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // A missing ObjectKey becomes "-", which DownloadChainArtifactAsync rejects as a
            // failed step.
            chainLinks = [.. resolvedChain.Select(item => (item.RunId, item.TargetId, item.ObjectKey ?? "-", item.SourceName, item.Sha256Checksum))];
        }

        this.IsRestoringToFolder = true;
        // A unique scratch folder under the temp path holds the downloaded artifacts. The finally
        // block removes it on success, failure or cancellation.
        var tempRoot = Path.Combine(Path.GetTempPath(), "ChronoBackupRestore", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(destinationFolder);

            string? lastWorkingUserPassword = null;
            var stepNumber = 0;
            var downloadedZipPaths = new List<string>();
            // All links are downloaded before anything is extracted, so a failed step leaves the
            // destination untouched by this restore.
            foreach ((_, var targetId, var objectKey, var sourceLabel, var expectedSha256Checksum) in chainLinks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                stepNumber++;
                // For a 3-link chain, step 2 is labelled "2/3" with the incremental wording. A
                // single link uses the full-backup label alone.
                var stepLabel = chainLinks.Count == 1 ? "Tam yedek" : $"{stepNumber}/{chainLinks.Count} ({(stepNumber == 1 ? "Tam" : "Artımsal")})";
                this.StatusMessage = $"Klasöre geri yükleniyor - {stepLabel} indiriliyor...";

                // D3 formatting gives names such as step-001.tmp and step-002.tmp, one file per
                // chain position.
                var stepZipPath = Path.Combine(tempRoot, $"step-{stepNumber:D3}.tmp");
                Directory.CreateDirectory(Path.GetDirectoryName(stepZipPath)!);
                ChainArtifactDownloadOutcome downloadOutcome = await this.DownloadChainArtifactAsync(targetId, objectKey, stepZipPath, sourceLabel, expectedSha256Checksum, lastWorkingUserPassword, cancellationToken).ConfigureAwait(true);
                // A step that reused the remembered password returns no new password. Only a
                // freshly prompted password that worked replaces the remembered one.
                if (downloadOutcome.WorkingPassword is not null)
                {
                    lastWorkingUserPassword = downloadOutcome.WorkingPassword;
                }

                if (!downloadOutcome.Succeeded || downloadOutcome.FilePath is null)
                {
                    this.StatusMessage = $"Klasöre geri yükleme durduruldu - {stepLabel}: {downloadOutcome.Message}";
                    AppMessageBox.Show($"Geri yükleme {stepLabel} adımında durdu:\n{downloadOutcome.Message}\n\nKlasörde o ana kadarki adımların sonucu kalmış olabilir.", "Chrono Backup", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                downloadedZipPaths.Add(downloadOutcome.FilePath);
            }

            this.StatusMessage = "Klasöre geri yükleniyor - yedek içeriği taranıyor...";
            // The final state is computed across all downloaded artifacts together. The item
            // picker therefore shows what the full chain produces, not just the last artifact.
            RestoreItemTreeBuilder.RestoreFinalState finalState = RestoreItemTreeBuilder.ResolveFinalState(downloadedZipPaths);
            if (finalState.FileRelativePaths.Count == 0 && finalState.EmptyFolderRelativePaths.Count == 0)
            {
                this.StatusMessage = "Klasöre geri yükleme durduruldu - yedek içinde geri yüklenecek öğe bulunamadı.";
                return;
            }

            // A null result means the user cancelled the picker. An empty set is accepted and
            // leads to extraction with nothing selected.
            IReadOnlySet<string>? selectedItems = this.dialogService.SelectRestoreItems(selectedRow.SourceName, finalState.FileRelativePaths, finalState.EmptyFolderRelativePaths);
            if (selectedItems is null)
            {
                this.StatusMessage = "Klasöre geri yükleme iptal edildi - öğe seçimi vazgeçildi.";
                return;
            }

            for (var index = 0; index < downloadedZipPaths.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var stepLabel = downloadedZipPaths.Count == 1 ? "Tam yedek" : $"{index + 1}/{downloadedZipPaths.Count} ({(index == 0 ? "Tam" : "Artımsal")})";
                this.StatusMessage = $"Klasöre geri yükleniyor - {stepLabel} uygulanıyor...";
                // Extraction runs in chain order with overwrite, so files from later incrementals
                // replace those from the full backup.
                ExtractArtifactIntoFolder(downloadedZipPaths[index], destinationFolder, selectedItems);
            }

            this.StatusMessage = $"Klasöre geri yükleme tamamlandı - {selectedItems.Count} öğe \"{destinationFolder}\" içine uygulandı.";
            if (AppMessageBox.Show($"Geri yükleme tamamlandı ({selectedItems.Count} öğe).\n\nHedef klasörü açmak ister misiniz?", "Chrono Backup", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes)
            {
                OpenDirectoryInExplorer(destinationFolder);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            this.dialogService.ShowError($"Klasöre geri yükleme sırasında beklenmeyen bir hata oluştu: {exception.Message}", "Geri Yükleme Başarısız");
        }
        finally
        {
            this.IsRestoringToFolder = false;
            TryDeleteDirectory(tempRoot);
        }
    }

    /// <summary>
    /// Downloads one chain artifact. It first tries the remembered password once, then prompts. It
    /// reports the password that worked so that later steps can reuse it.
    /// </summary>
    private async Task<ChainArtifactDownloadOutcome> DownloadChainArtifactAsync(string targetId, string objectKey, string destinationFilePath, string sourceLabel, string? expectedSha256Checksum, string? lastWorkingUserPassword, CancellationToken cancellationToken)
    {
        // Rejects the "-" placeholder that CreateRow and the chain mapping use for a missing
        // ObjectKey.
        if (string.IsNullOrWhiteSpace(objectKey) || objectKey == "-")
        {
            return new ChainArtifactDownloadOutcome(false, null, "Bu adım için geçerli bir ObjectKey yok.", null);
        }

        var command = new BackupServiceDownloadCommand(targetId, objectKey, destinationFilePath, Overwrite: true, RequestedBy: Environment.UserName, ExpectedSha256Checksum: expectedSha256Checksum);
        BackupServiceCommandResult result = await this.serviceControlClient.DownloadAsync(command, cancellationToken).ConfigureAwait(true);
        if (result.Status == BackupServiceCommandStatus.PasswordRequired && lastWorkingUserPassword is not null)
        {
            command = command with { ReuseDownloadedFile = true, DecryptionPassword = lastWorkingUserPassword };
            result = await this.serviceControlClient.DownloadAsync(command, cancellationToken).ConfigureAwait(true);
        }

        string? workingPassword = null;
        while (result.Status == BackupServiceCommandStatus.PasswordRequired)
        {
            DecryptionPromptResult prompt = this.dialogService.PromptDecryptionPassword($"{sourceLabel} - {Path.GetFileName(destinationFilePath)}", result.Message);
            // Any choice other than Decrypt ends the step, including KeepEncrypted. An encrypted
            // file cannot be opened as a zip for extraction.
            if (prompt.Choice != DecryptionPromptChoice.Decrypt)
            {
                TryDeleteFile(destinationFilePath);
                return new ChainArtifactDownloadOutcome(false, null, "Şifreli yedek için parola girilmedi - \"Klasöre Geri Yükle\" şifreli dosyayı açılmamış bırakamaz.", null);
            }

            command = command with { ReuseDownloadedFile = true, KeepEncrypted = false, DecryptionPassword = prompt.Password };
            result = await this.serviceControlClient.DownloadAsync(command, cancellationToken).ConfigureAwait(true);
            if (result.Accepted)
            {
                workingPassword = prompt.Password;
            }
        }

        // A failed outcome still carries workingPassword, because a prompted password can be
        // accepted and the download still fail later.
        return result.Accepted ? new ChainArtifactDownloadOutcome(true, result.ResultFilePath ?? destinationFilePath, result.Message, workingPassword) : new ChainArtifactDownloadOutcome(false, null, result.Message, workingPassword);
    }

    /// <summary>
    /// The same delete button either purges permanently or moves to the held list, depending on the
    /// current mode. Only checked, downloadable rows are acted on.
    /// </summary>
    private async Task DeleteOrPurgeSelectedDetailRowAsync(CancellationToken cancellationToken)
    {
        BackupExplorerRow[] selectedRows = [.. AllRows.Where(row => row.IsSelected && row.CanDownload)];
        if (selectedRows.Length == 0)
        {
            StatusMessage = "Silmek icin checkbox ile en az bir yedek secmelisin.";
            return;
        }

        if (IsHeldMode)
        {
            await PurgeNowAsync(selectedRows, cancellationToken).ConfigureAwait(true);
        }
        else
        {
            await HoldSelectedDetailRowsAsync(selectedRows, cancellationToken).ConfigureAwait(true);
        }
    }

    private async Task PurgeNowAsync(IReadOnlyList<BackupExplorerRow> selectedRows, CancellationToken cancellationToken)
    {
        // Permanent purge defaults to No in the confirmation, unlike the move-to-held dialog
        // below, which defaults to Yes.
        if (AppMessageBox.Show(selectedRows.Count == 1 ? $"'{selectedRows[0].SourceName}' ({selectedRows[0].TargetName}) KALICI olarak silinmek uzere. Bu islem GERI ALINAMAZ. Emin misiniz?" : $"{selectedRows.Count} yedek KALICI olarak silinmek uzere. Bu islem GERI ALINAMAZ. Emin misiniz?", "Simdi Tamamen Sil", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        this.IsPurgingNow = true;
        try
        {
            var purgedCount = 0;
            foreach (BackupExplorerRow row in selectedRows)
            {
                // Each row is purged on its own. A false result counts as not purged and does not
                // stop the loop.
                bool purged = await this.retentionHoldPurger.PurgeAsync(row.RunId, row.TargetId, row.ObjectKey, cancellationToken).ConfigureAwait(true);
                if (purged)
                {
                    purgedCount++;
                }
            }

            this.StatusMessage = purgedCount == selectedRows.Count ? (purgedCount == 1 ? $"'{selectedRows[0].SourceName}' kalici olarak silindi." : $"{purgedCount} yedek kalici olarak silindi.") : $"{purgedCount}/{selectedRows.Count} yedek kalici olarak silindi - kalanlar depolama hedefine erisilemedigi icin silinemedi, daha sonra tekrar deneyebilirsin.";
            // Selection is cleared before the refresh. The refreshed rows are then not re-checked
            // from the old selection.
            ClearAllSelections();
            await SearchAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            this.dialogService.ShowError(exception.Message, "Kalıcı Silme Başarısız");
        }
        finally
        {
            this.IsPurgingNow = false;
        }
    }

    private async Task HoldSelectedDetailRowsAsync(IReadOnlyList<BackupExplorerRow> selectedRows, CancellationToken cancellationToken)
    {
        if (AppMessageBox.Show(selectedRows.Count == 1 ? $"'{selectedRows[0].SourceName}' ({selectedRows[0].TargetName}) 'Silinmiş Yedekler'e taşınacak. Kalıcı silinmeden önce oradan geri alabilir ya da kalıcı silebilirsin. Devam edilsin mi?" : $"{selectedRows.Count} yedek 'Silinmiş Yedekler'e taşınacak. Kalıcı silinmeden önce oradan geri alabilir ya da kalıcı silebilirsin. Devam edilsin mi?", "Sil", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Yes) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        this.IsPurgingNow = true;
        try
        {
            var heldCount = 0;
            foreach (BackupExplorerRow row in selectedRows)
            {
                // Holding marks each item by run, target and object key. A false result means the
                // item was not found in history.
                bool held = await this.backupExplorerService.HoldAsync(row.RunId, row.TargetId, row.ObjectKey, cancellationToken).ConfigureAwait(true);
                if (held)
                {
                    heldCount++;
                }
            }

            this.StatusMessage = heldCount == selectedRows.Count ? (heldCount == 1 ? $"'{selectedRows[0].SourceName}' 'Silinmiş Yedekler'e taşındı." : $"{heldCount} yedek 'Silinmiş Yedekler'e taşındı.") : $"{heldCount}/{selectedRows.Count} yedek 'Silinmiş Yedekler'e taşındı - kalanlar geçmişte bulunamadı.";
            ClearAllSelections();
            await SearchAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            this.dialogService.ShowError(exception.Message, "Silinmiş Yedeklere Taşınamadı");
        }
        finally
        {
            this.IsPurgingNow = false;
        }
    }

    private async Task RestoreFromHoldAsync(CancellationToken cancellationToken)
    {
        BackupExplorerRow[] selectedRows = [.. AllRows.Where(row => row.IsSelected && row.CanDownload)];
        if (selectedRows.Length == 0)
        {
            StatusMessage = "Geri almak icin checkbox ile en az bir yedek secmelisin.";
            return;
        }

        if (AppMessageBox.Show(selectedRows.Length == 1 ? $"'{selectedRows[0].SourceName}' ({selectedRows[0].TargetName}) 'Silinmiş Yedekler'den geri alınacak, tekrar Yedek Gezgini'nde görünecek. Devam edilsin mi?" : $"{selectedRows.Length} yedek 'Silinmiş Yedekler'den geri alınacak, tekrar Yedek Gezgini'nde görünecek. Devam edilsin mi?", "Geri Al", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Yes) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        this.IsRestoringFromHold = true;
        try
        {
            var restoredCount = 0;
            foreach (BackupExplorerRow row in selectedRows)
            {
                // Unholding returns the item to the normal explorer list. Rows that were not found
                // are counted as not restored.
                bool unheld = await this.backupExplorerService.UnholdAsync(row.RunId, row.TargetId, row.ObjectKey, cancellationToken).ConfigureAwait(true);
                if (unheld)
                {
                    restoredCount++;
                }
            }

            this.StatusMessage = restoredCount == selectedRows.Length ? (restoredCount == 1 ? $"'{selectedRows[0].SourceName}' geri alindi." : $"{restoredCount} yedek geri alindi.") : $"{restoredCount}/{selectedRows.Length} yedek geri alindi - kalanlar 'Silinmis Yedekler' listesinde bulunamadi.";
            ClearAllSelections();
            await SearchAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            this.dialogService.ShowError(exception.Message, "Geri Alma Başarısız");
        }
        finally
        {
            this.IsRestoringFromHold = false;
        }
    }

    /// <summary>
    /// Decrypts local files the user picks, trying one password on all of them. Each success is
    /// written beside its source file.
    /// </summary>
    private async Task DecryptDownloadedFilesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<string> selectedPaths = this.dialogService.SelectFiles("Şifresi çözülecek dosyaları seçin");
        if (selectedPaths.Count == 0)
        {
            return;
        }

        // Files that neither encryption format recognises are dropped before the password prompt.
        // If nothing remains, no prompt is shown.
        var encryptedPaths = selectedPaths.Where(path => BackupFileEncryptor.IsEncryptedFile(path) || ZipAesEncryptor.IsEncryptedZip(path)).ToArray();
        if (encryptedPaths.Length == 0)
        {
            this.StatusMessage = "Seçilen dosya(lar) şifreli değil - çözülecek bir şey yok.";
            return;
        }

        var password = this.dialogService.PromptPlainPassword("İndirilmiş Dosyayı Çöz", encryptedPaths.Length == 1 ? "Dosyanın şifrelendiği parolayı girin." : $"Seçilen {encryptedPaths.Length} şifreli dosya için aynı parola denenecek.");
        if (string.IsNullOrEmpty(password))
        {
            this.StatusMessage = "Şifre çözme iptal edildi - parola girilmedi.";
            return;
        }

        this.IsDecryptingDownloadedFiles = true;
        var succeeded = new List<string>();
        var failures = new List<string>();
        try
        {
            foreach (var path in encryptedPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    string resultPath;
                    if (BackupFileEncryptor.IsEncryptedFile(path))
                    {
                        // A ".cbenc" name loses that suffix. For example, "a.zip.cbenc" becomes
                        // "a.zip", and any other name gets ".decrypted" appended.
                        resultPath = path.EndsWith(".cbenc", StringComparison.OrdinalIgnoreCase) ? path[..^".cbenc".Length] : path + ".decrypted";
                        await BackupFileEncryptor.DecryptFileAsync(path, resultPath, password, cancellationToken).ConfigureAwait(true);
                    }
                    else
                    {
                        // Encrypted zips keep their extension with a marker before it. For
                        // example, "a.zip" becomes "a.decrypted.zip" in the same folder.
                        resultPath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path) + ".decrypted" + Path.GetExtension(path));
                        await ZipAesEncryptor.DecryptZipAsync(path, resultPath, password, cancellationToken).ConfigureAwait(true);
                    }

                    succeeded.Add(resultPath);
                }
                catch (BackupPasswordException)
                {
                    // A wrong password is reported per file, and the loop continues with the next
                    // file.
                    failures.Add($"{Path.GetFileName(path)}: parola bu dosyayı açmadı.");
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    failures.Add($"{Path.GetFileName(path)}: {exception.Message}");
                }
            }
        }
        finally
        {
            this.IsDecryptingDownloadedFiles = false;
        }

        this.StatusMessage = failures.Count == 0 ? $"{succeeded.Count}/{encryptedPaths.Length} dosyanın şifresi çözüldü." : $"{succeeded.Count}/{encryptedPaths.Length} dosyanın şifresi çözüldü. Başarısız: {string.Join("; ", failures)}";
        // The dialog shows a warning icon only when no file succeeded. A partial success uses the
        // information icon.
        AppMessageBox.Show(failures.Count == 0 ? $"{succeeded.Count} dosyanın şifresi başarıyla çözüldü:\n{string.Join("\n", succeeded.Select(Path.GetFileName))}" : $"{succeeded.Count}/{encryptedPaths.Length} dosyanın şifresi çözüldü.\n\nBaşarısız olanlar:\n{string.Join("\n", failures)}", "Chrono Backup", System.Windows.MessageBoxButton.OK, succeeded.Count > 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Extracts one artifact zip into the destination, limited to the selected relative paths when
    /// a set is given. It skips the manifest folder and any entry whose path resolves outside the
    /// destination.
    /// </summary>
    private static void ExtractArtifactIntoFolder(string zipFilePath, string destinationFolder, IReadOnlySet<string>? selectedRelativePaths = null)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipFilePath);

        FileBackupChainManifest? chainManifest = null;
        ZipArchiveEntry? manifestEntry = archive.GetEntry(ChainManifestEntryName);
        if (manifestEntry is not null)
        {
            using Stream manifestStream = manifestEntry.Open();
            // The manifest is read before extraction but is used only afterwards, for replaying
            // deletions.
            chainManifest = JsonSerializer.Deserialize<FileBackupChainManifest>(manifestStream, ChainManifestJsonOptions);
        }

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Manifest entries are metadata and are never written into the restored folder.
            if (entry.FullName.StartsWith(ChainManifestDirectoryPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Zip directory entries end in '/'. They are created so that selected empty folders
            // are restored, and they are never extracted as files.
            if (entry.FullName.EndsWith('/'))
            {
                // A directory entry may resolve to the destination root itself, which
                // TryResolvePathInsideFolder accepts.
                if ((selectedRelativePaths is null || selectedRelativePaths.Contains(NormalizeEntryPath(entry.FullName))) && TryResolvePathInsideFolder(destinationFolder, entry.FullName, out var directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                continue;
            }

            if (selectedRelativePaths is not null && !selectedRelativePaths.Contains(NormalizeEntryPath(entry.FullName)))
            {
                continue;
            }

            // File entries must land strictly below the destination. An entry that resolves to the
            // root or outside it is skipped.
            if (!TryResolvePathInsideFolder(destinationFolder, entry.FullName, out var targetPath) || !IsStrictlyInsideFolder(destinationFolder, targetPath))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            entry.ExtractToFile(targetPath, overwrite: true);
        }

        // Deletions cannot be verified against the user's subset - they remain all-or-nothing
        // with the final artifact, replayed on the complete extraction only.
        if (selectedRelativePaths is not null || chainManifest is null)
        {
            return;
        }

        // Each deleted path recorded by the manifest is removed from the destination, but only if
        // it resolves strictly inside the folder.
        foreach (var deletedRelativePath in chainManifest.DeletedRelativePaths)
        {
            if (TryResolvePathInsideFolder(destinationFolder, deletedRelativePath, out var deletedPath) && IsStrictlyInsideFolder(destinationFolder, deletedPath))
            {
                TryDeleteFile(deletedPath);
            }
        }
    }

    /// <summary>
    /// Combines the folder with a zip-style relative path and normalises it. The out path is set
    /// even when false is returned. The result is true when the path equals the folder or lies
    /// below it.
    /// </summary>
    private static bool TryResolvePathInsideFolder(string folder, string relativePath, out string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // Forward slashes become the platform separator, and GetFullPath collapses ".." segments
        // before the containment check. For example, "a/../../x" under C:\dest resolves to C:\x
        // and is rejected.
        fullPath = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var trimmed = Path.TrimEndingDirectorySeparator(fullPath);
        return string.Equals(trimmed, root, StringComparison.OrdinalIgnoreCase) || IsStrictlyInsideFolder(root, fullPath);
    }

    private static bool IsStrictlyInsideFolder(string folder, string fullPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // The separator in the prefix stops sibling folders from matching. For example, with root
        // C:\dest, "C:\dest\a.txt" passes, "C:\destX\a.txt" fails, and "C:\dest\" fails on the
        // length check.
        return fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && fullPath.Length > root.Length + 1;
    }

    /// <summary>
    /// Turns an entry name into the form used for selection lookups. For example, "docs\sub/"
    /// becomes "docs/sub", so a directory entry matches a selected folder path.
    /// </summary>
    private static string NormalizeEntryPath(string path) => path.Replace('\\', '/').Trim('/');

    /// <summary>
    /// Best-effort cleanup. IO and access errors are ignored, and any other exception propagates to
    /// the caller.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Also best-effort and limited to IO and access errors. A missing file is a no-op.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void ShowRansomwareScanWarningDialog(IReadOnlyCollection<string> suspiciousFindings)
    {
        AppMessageBox.Show($"DİKKAT: Geri yükleme öncesi tarama, indirilen aşağıdaki yedek(ler)de şüpheli bulgular tespit etti (bilinen ransomware uzantısı ve/veya olağandışı yüksek entropi). Bu, yedeğin şifrelenmiş/bozuk olabileceğine işaret edebilir - geri yüklemeden önce dikkatli inceleyin:\n\n{string.Join("\n\n", suspiciousFindings)}", "Chrono Backup - Şüpheli Yedek Uyarısı", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    private static void ShowDownloadResultDialog(int succeeded, int total, IReadOnlyCollection<string> failures, IReadOnlyCollection<string> succeededDirectories)
    {
        // With no successes, a warning is shown instead of offering to open a folder. When there
        // are no failures either, the nothing-found message appears.
        if (succeeded == 0)
        {
            AppMessageBox.Show(failures.Count == 0 ? "İndirilecek bir şey bulunamadı." : $"İndirme başarısız oldu:\n{string.Join("\n", failures)}", "Chrono Backup", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var question = failures.Count == 0 ? $"{succeeded}/{total} yedek başarıyla indirildi.\n\nİndirilen klasörü açmak ister misiniz?" : $"{succeeded}/{total} yedek indirildi.\n\nBaşarısız olanlar:\n{string.Join("\n", failures)}\n\nİndirilen klasörü açmak ister misiniz?";
        if (AppMessageBox.Show(question, "Chrono Backup", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // When every success went to one folder, that folder is opened. Otherwise the common
        // download root is opened.
        OpenDirectoryInExplorer(succeededDirectories.Count == 1 ? succeededDirectories.First() : GetDownloadRootDirectory());
    }

    private static void OpenDirectoryInExplorer(string directoryPath)
    {
        try
        {
            // The directory is created first, so Explorer always has a folder to open. Any failure
            // to create it or start Explorer is ignored.
            Directory.CreateDirectory(directoryPath);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{directoryPath}\"") { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private static string GetDownloadRootDirectory()
    {
        return ChronoBackupDownloadPaths.GetDownloadRootDirectory();
    }

    /// <summary>
    /// Builds root/date_runId/sourceType/targetName/sourceName/fileName, where the date comes from
    /// the run start in local time. For example, ObjectKey "x/y/b.zip" gives the file name "b.zip".
    /// A blank file name uses a fixed fallback name.
    /// </summary>
    private static string CreateDefaultDownloadFilePath(BackupExplorerRow row)
    {
        var runFolder = $"{row.StartedAtRaw.LocalDateTime:yyyy-MM-dd}_{CreateSafePathSegment(row.RunId)}";
        var fileName = Path.GetFileName(row.ObjectKey.Replace('/', Path.DirectorySeparatorChar));
        return Path.Combine(GetDownloadRootDirectory(), runFolder, CreateSafePathSegment(row.SourceType), CreateSafePathSegment(row.TargetName), CreateSafePathSegment(row.SourceName), string.IsNullOrWhiteSpace(fileName) ? "backup-artifact" : fileName);
    }

    private static string CreateSafePathSegment(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Every character that is invalid in a file name becomes '-'. For example, "db:main"
        // becomes "db-main" on Windows.
        var safe = new string(value.Select(character => invalidChars.Contains(character) ? '-' : character).ToArray());
        // A blank or whitespace-only segment gets a fixed fallback name, so the path never has an
        // empty folder level.
        return string.IsNullOrWhiteSpace(safe) ? "diger" : safe;
    }

    private static BackupExplorerRow CreateRow(BackupExplorerItem item)
    {
        // Display strings are formatted once here. The raw StartedAt is kept alongside for
        // download paths and chain queries, and a null ObjectKey becomes "-".
        return new BackupExplorerRow(item.RunId, item.JobId, item.TargetId, item.StartedAt.LocalDateTime.ToString("g"), item.StartedAt, BackupRunTextFormatter.FormatStatus(item.RunStatus), item.SourceName, ResolveSourceType(item.SourceProvider), item.TargetName, item.TargetProvider.GetDisplayName(), BackupRunTextFormatter.FormatTargetStatus(item.TargetStatus), BackupRunTextFormatter.FormatBytes(item.SizeBytes), item.ObjectKey ?? "-", item.Message, item.ArtifactKind, item.ParentRunId, item.PurgeAfterUtc, item.Sha256Checksum);
    }

    private static string ResolveSourceType(string? sourceProvider)
    {
        // Only "FileSystem" (case-insensitive) maps to the file label. Any other provider,
        // including null, gets the database label.
        return string.Equals(sourceProvider, "FileSystem", StringComparison.OrdinalIgnoreCase) ? "Dosya" : "Veritabanı";
    }

    private DateTimeOffset? ResolveStartedAfter()
    {
        // The time of day is discarded, and the filter starts at local midnight of the picked
        // date. The offset is taken for that date, so daylight-saving changes are respected.
        return StartedAfter.HasValue ? new DateTimeOffset(StartedAfter.Value.Date, TimeZoneInfo.Local.GetUtcOffset(StartedAfter.Value.Date)) : null;
    }

    private DateTimeOffset? ResolveStartedBefore()
    {
        if (!StartedBefore.HasValue)
        {
            return null;
        }

        // The before-filter includes the whole picked day. For a day D the bound is one tick
        // before the next midnight, that is D 23:59:59.9999999 local.
        var localEndOfDay = StartedBefore.Value.Date.AddDays(1).AddTicks(-1);
        return new DateTimeOffset(localEndOfDay, TimeZoneInfo.Local.GetUtcOffset(localEndOfDay));
    }

    /// <summary>
    /// Succeeded is true only when FilePath is non-null. WorkingPassword is a freshly prompted
    /// password that the service accepted, or null when no prompt succeeded.
    /// </summary>
    private sealed record ChainArtifactDownloadOutcome(bool Succeeded, string? FilePath, string Message, string? WorkingPassword);
}
