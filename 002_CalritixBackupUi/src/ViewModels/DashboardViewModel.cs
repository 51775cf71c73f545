/*
 * Keeps the backup dashboard in step with the backup service. It gathers service status, recent
 * run history, configuration counts, database coverage warnings and storage usage into bindable
 * properties, and exposes commands that run, cancel, restart, resume or start over backups and
 * start or stop the Windows service. RefreshAsync is the single path that rebuilds this state;
 * each run and service command ends by calling it, and background notifications reach it through
 * Dispatch so the work happens on the UI dispatcher. Which commands are enabled depends on
 * IsBackupRunning, the current run snapshot, the selected history row and per-command busy flags,
 * and each setter raises CanExecuteChanged on the commands that read it. Storage usage is fetched
 * live when an activation subscription exists, and otherwise comes from the last saved state.
 */
using Calritix.Backup.Application;
using Calritix.Platform.ActivationClient;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared;
using Calritix.Backup.Shared.History;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Mvvm;
using Calritix.Backup.Ui.Backup;
using Calritix.Backup.Ui.History;
using Calritix.Backup.Ui.Databases;
using Calritix.Backup.Ui.Shell;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace Calritix.Backup.Ui.ViewModels;

/// <summary>
/// Property setters raise change notifications, so the class expects to be touched on the UI
/// thread: its awaits resume with ConfigureAwait(true) and background events go through Dispatch.
/// </summary>
public sealed class DashboardViewModel : ViewModelBase
{
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly IWindowsBackupServiceController windowsServiceController;
    private readonly IBackupConfigurationQueryService configurationQueryService;
    private readonly IStorageUsageStateStore storageUsageStateStore;
    private readonly IPlatformStorageUsageClient storageUsageClient;
    private readonly Platform.ActivationClient.IServiceActivationInfoStore serviceActivationInfoStore;
    private readonly IMachineFingerprintProvider fingerprintProvider;
    private readonly BackupRunNotificationCenter notificationCenter;
    private readonly IDatabaseCoverageWarningStore coverageWarningStore;
    private readonly Func<DatabaseCoverageDetailsDialog> coverageDetailsDialogFactory;
    private readonly WindowThemeManager themeManager;
    /// <summary>
    /// Cached by ApplyDatabaseCoverageWarning together with latestMissingWarnings and
    /// latestNewDatabaseNotices, so the details dialog shows the same data as the banner without
    /// reading the store again.
    /// </summary>
    private DateTimeOffset? coverageLastCheckedUtc;
    private string serviceStatus = "Bilinmiyor";
    private string serviceMessage = "-";
    private string lastBackup = "-";
    private string runStatus = "Beklemede";
    private bool isBackupRunning;
    private WindowsBackupServiceState windowsServiceState;
    private bool isWindowsServiceActionRunning;
    private string windowsServiceActionMessage = string.Empty;
    private int totalJobCount;
    private int totalStorageTargetCount;
    private int totalDatabaseSourceCount;
    private int totalFileSourceCount;
    private bool hasStorageUsageMeasurement;
    private string storageUsageCapacityText = "-";
    private string storageUsageUsedText = "-";
    private double storageUsagePercentage;
    private string storageUsageStatusText = "Henüz ölçüm yok";
    private string storageUsageMeasuredAtText = "-";
    private string historySearchText = string.Empty;
    private BackupRunHistoryRow? selectedHistoryRow;
    /// <summary>
    /// Replaced only through SetCurrentRunSnapshot, which keeps the CurrentRunId notification and
    /// the cancel and restart commands in step with it.
    /// </summary>
    private BackupRunSnapshot? currentRunSnapshot;
    /// <summary>
    /// Per-command busy flags. Each is set before its request, cleared in a finally block, and read
    /// only by that command's CanExecute, so a second click cannot send a duplicate request.
    /// </summary>
    private bool isCancellingRun;
    private bool isRestartingRun;
    private bool isResumingRun;
    private bool isStartingOverRun;
    private bool hasDatabaseCoverageWarning;
    private bool hasMissingDatabaseWarning;
    private string databaseCoverageWarningText = string.Empty;
    private IReadOnlyList<MissingDatabaseWarning> latestMissingWarnings = Array.Empty<MissingDatabaseWarning>();
    private IReadOnlyList<NewDatabaseNotice> latestNewDatabaseNotices = Array.Empty<NewDatabaseNotice>();

    public ObservableCollection<BackupRunHistoryRow> History { get; } = new();

    public DashboardViewModel(
        IBackupServiceControlClient serviceControlClient,
        IWindowsBackupServiceController windowsServiceController,
        IBackupConfigurationQueryService configurationQueryService,
        IStorageUsageStateStore storageUsageStateStore,
        IPlatformStorageUsageClient storageUsageClient,
        Platform.ActivationClient.IServiceActivationInfoStore serviceActivationInfoStore,
        IMachineFingerprintProvider fingerprintProvider,
        BackupRunNotificationCenter notificationCenter,
        IDatabaseCoverageWarningStore coverageWarningStore,
        Func<DatabaseCoverageDetailsDialog> coverageDetailsDialogFactory,
        WindowThemeManager themeManager)
    {
        this.serviceControlClient = serviceControlClient;
        this.windowsServiceController = windowsServiceController;
        this.configurationQueryService = configurationQueryService;
        this.storageUsageStateStore = storageUsageStateStore;
        this.storageUsageClient = storageUsageClient;
        this.serviceActivationInfoStore = serviceActivationInfoStore;
        this.fingerprintProvider = fingerprintProvider;
        this.notificationCenter = notificationCenter;
        this.coverageWarningStore = coverageWarningStore;
        this.coverageDetailsDialogFactory = coverageDetailsDialogFactory;
        this.themeManager = themeManager;
        // The commands are created before RefreshWindowsServiceState runs, because the
        // WindowsServiceState setter raises CanExecuteChanged on the three service commands and
        // would find them unassigned otherwise.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        RunNowCommand = new AsyncRelayCommand(RunNowAsync, () => !IsBackupRunning);
        CancelRunCommand = new AsyncRelayCommand(CancelRunAsync, () => IsBackupRunning && CurrentRunId is not null && !isCancellingRun);
        RestartRunCommand = new AsyncRelayCommand(RestartRunAsync, () => IsBackupRunning && CurrentRunId is not null && !isRestartingRun);
        // Resuming and starting over both need a selected row with a resumable checkpoint and no
        // active run, so they are re-evaluated both on selection changes and on IsBackupRunning
        // changes.
        ResumeSelectedRunCommand = new AsyncRelayCommand(ResumeSelectedRunAsync, () => SelectedHistoryRow?.HasResumableCheckpoint == true && !isResumingRun && !IsBackupRunning);
        StartOverSelectedRunCommand = new AsyncRelayCommand(StartOverSelectedRunAsync, () => SelectedHistoryRow?.HasResumableCheckpoint == true && !isStartingOverRun && !IsBackupRunning);
        StartWindowsServiceCommand = new AsyncRelayCommand(StartWindowsServiceAsync, () => CanStartWindowsService);
        StopWindowsServiceCommand = new AsyncRelayCommand(StopWindowsServiceAsync, () => CanStopWindowsService);
        ToggleWindowsServiceCommand = new AsyncRelayCommand(ToggleWindowsServiceAsync, () => CanToggleWindowsService);
        ShowDatabaseCoverageDetailsCommand = new RelayCommand(ShowDatabaseCoverageDetails, () => HasDatabaseCoverageWarning);
        RefreshWindowsServiceState();
        // This is the default view over History, so the filter set by HistorySearchText stays
        // attached when ApplyHistory clears and refills the same collection.
        HistoryView = CollectionViewSource.GetDefaultView(History);
        // RunStarted updates the run fields at once before refreshing. The other three events only
        // request a full refresh.
        this.notificationCenter.RunStarted += OnRunStarted;
        this.notificationCenter.RunCompleted += OnBackgroundActivity;
        this.notificationCenter.RunObserved += OnBackgroundActivity;
        this.notificationCenter.ServiceStatusChanged += OnBackgroundActivity;
    }

    public ICollectionView HistoryView { get; }

    public BackupRunHistoryRow? SelectedHistoryRow
    {
        get => selectedHistoryRow;
        set
        {
            // SetProperty reports whether the value changed, so the resume and start-over buttons
            // are only re-evaluated when the selection actually moves.
            if (SetProperty(ref selectedHistoryRow, value))
            {
                ResumeSelectedRunCommand.RaiseCanExecuteChanged();
                StartOverSelectedRunCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string HistorySearchText
    {
        get => historySearchText;
        set
        {
            if (!SetProperty(ref historySearchText, value))
            {
                return;
            }

            // The term is trimmed, so "  disk " filters on "disk", while a blank or
            // whitespace-only entry removes the filter and shows every row.
            var term = value.Trim();
            HistoryView.Filter = term.Length == 0
                ? null
                : item => item is BackupRunHistoryRow row && MatchesHistorySearch(row, term);
            HistoryView.Refresh();
        }
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand RunNowCommand { get; }

    public AsyncRelayCommand CancelRunCommand { get; }

    public AsyncRelayCommand RestartRunCommand { get; }

    public AsyncRelayCommand ResumeSelectedRunCommand { get; }

    public AsyncRelayCommand StartOverSelectedRunCommand { get; }

    /// <summary>
    /// Null when the last status had no current run, which disables both cancel and restart.
    /// </summary>
    public string? CurrentRunId => currentRunSnapshot?.RunId;

    public BackupRunSnapshot? CurrentRunSnapshot => currentRunSnapshot;

    private string? CurrentJobId => currentRunSnapshot?.JobId;

    public AsyncRelayCommand StartWindowsServiceCommand { get; }

    public AsyncRelayCommand StopWindowsServiceCommand { get; }

    public AsyncRelayCommand ToggleWindowsServiceCommand { get; }

    public RelayCommand ShowDatabaseCoverageDetailsCommand { get; }

    public string ServiceStatus
    {
        get => serviceStatus;
        private set => SetProperty(ref serviceStatus, value);
    }

    public string ServiceMessage
    {
        get => serviceMessage;
        private set => SetProperty(ref serviceMessage, value);
    }

    public string LastBackup
    {
        get => lastBackup;
        private set => SetProperty(ref lastBackup, value);
    }

    public string RunStatus
    {
        get => runStatus;
        private set => SetProperty(ref runStatus, value);
    }

    public bool IsBackupRunning
    {
        get => isBackupRunning;
        private set
        {
            // Running state gates five commands: run now, cancel, restart, resume and start over.
            if (SetProperty(ref isBackupRunning, value))
            {
                RunNowCommand.RaiseCanExecuteChanged();
                CancelRunCommand.RaiseCanExecuteChanged();
                RestartRunCommand.RaiseCanExecuteChanged();
                ResumeSelectedRunCommand.RaiseCanExecuteChanged();
                StartOverSelectedRunCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public int TotalJobCount
    {
        get => totalJobCount;
        private set => SetProperty(ref totalJobCount, value);
    }

    public int TotalStorageTargetCount
    {
        get => totalStorageTargetCount;
        private set => SetProperty(ref totalStorageTargetCount, value);
    }

    public int TotalDatabaseSourceCount
    {
        get => totalDatabaseSourceCount;
        private set => SetProperty(ref totalDatabaseSourceCount, value);
    }

    public int TotalFileSourceCount
    {
        get => totalFileSourceCount;
        private set => SetProperty(ref totalFileSourceCount, value);
    }

    public bool HasStorageUsageMeasurement
    {
        get => hasStorageUsageMeasurement;
        private set => SetProperty(ref hasStorageUsageMeasurement, value);
    }

    public string StorageUsageCapacityText
    {
        get => storageUsageCapacityText;
        private set => SetProperty(ref storageUsageCapacityText, value);
    }

    public string StorageUsageUsedText
    {
        get => storageUsageUsedText;
        private set => SetProperty(ref storageUsageUsedText, value);
    }

    public double StorageUsagePercentage
    {
        get => storageUsagePercentage;
        private set => SetProperty(ref storageUsagePercentage, value);
    }

    public string StorageUsageStatusText
    {
        get => storageUsageStatusText;
        private set => SetProperty(ref storageUsageStatusText, value);
    }

    public bool HasDatabaseCoverageWarning
    {
        get => hasDatabaseCoverageWarning;
        private set
        {
            if (SetProperty(ref hasDatabaseCoverageWarning, value))
            {
                ShowDatabaseCoverageDetailsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasMissingDatabaseWarning
    {
        get => hasMissingDatabaseWarning;
        private set => SetProperty(ref hasMissingDatabaseWarning, value);
    }

    public string DatabaseCoverageWarningText
    {
        get => databaseCoverageWarningText;
        private set => SetProperty(ref databaseCoverageWarningText, value);
    }

    public string StorageUsageMeasuredAtText
    {
        get => storageUsageMeasuredAtText;
        private set => SetProperty(ref storageUsageMeasuredAtText, value);
    }

    public WindowsBackupServiceState WindowsServiceState
    {
        get => windowsServiceState;
        private set
        {
            if (SetProperty(ref windowsServiceState, value))
            {
                // The three derived properties have no backing fields, so they are announced here
                // whenever the underlying state changes.
                OnPropertyChanged(nameof(WindowsServiceStateText));
                OnPropertyChanged(nameof(IsWindowsServiceRunning));
                OnPropertyChanged(nameof(ServiceToggleButtonToolTip));
                StartWindowsServiceCommand.RaiseCanExecuteChanged();
                StopWindowsServiceCommand.RaiseCanExecuteChanged();
                ToggleWindowsServiceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The discard arm covers any enum value not named above.
    /// </summary>
    public string WindowsServiceStateText => WindowsServiceState switch
    {
        WindowsBackupServiceState.Running => "Çalışıyor",
        WindowsBackupServiceState.Stopped => "Durduruldu",
        WindowsBackupServiceState.StartPending => "Başlatılıyor…",
        WindowsBackupServiceState.StopPending => "Durduruluyor…",
        WindowsBackupServiceState.NotInstalled => "Kurulu değil",
        WindowsBackupServiceState.AccessDenied => "Yönetici izni gerekiyor",
        WindowsBackupServiceState.UnknownProcessDetected => "Çalışıyor (Debug/konsol modu)",
        _ => "Bilinmiyor"
    };

    /// <summary>
    /// UnknownProcessDetected counts as running for display and for the toggle direction.
    /// CanStopWindowsService excludes it, so in that state the toggle resolves to stop and stays
    /// disabled.
    /// </summary>
    public bool IsWindowsServiceRunning => WindowsServiceState is WindowsBackupServiceState.Running or WindowsBackupServiceState.StartPending or WindowsBackupServiceState.UnknownProcessDetected;

    public string ServiceToggleButtonToolTip => IsWindowsServiceRunning ? "Servisi Durdur" : "Servisi Başlat";

    public string WindowsServiceActionMessage
    {
        get => windowsServiceActionMessage;
        private set => SetProperty(ref windowsServiceActionMessage, value);
    }

    public bool IsWindowsServiceActionRunning
    {
        get => isWindowsServiceActionRunning;
        private set
        {
            if (SetProperty(ref isWindowsServiceActionRunning, value))
            {
                StartWindowsServiceCommand.RaiseCanExecuteChanged();
                StopWindowsServiceCommand.RaiseCanExecuteChanged();
                ToggleWindowsServiceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Among the named states, start is offered only for Stopped and StopPending. Any state not
    /// listed, including one outside these names, also allows it, provided no service action is in
    /// progress.
    /// </summary>
    private bool CanStartWindowsService => !IsWindowsServiceActionRunning && WindowsServiceState is not (
        WindowsBackupServiceState.NotInstalled or
        WindowsBackupServiceState.StartPending or
        WindowsBackupServiceState.Running or
        WindowsBackupServiceState.AccessDenied or
        WindowsBackupServiceState.UnknownProcessDetected);

    /// <summary>
    /// Mirror of the start rule: among the named states, stop is offered only for Running and
    /// StartPending.
    /// </summary>
    private bool CanStopWindowsService => !IsWindowsServiceActionRunning && WindowsServiceState is not (
        WindowsBackupServiceState.NotInstalled or
        WindowsBackupServiceState.Stopped or
        WindowsBackupServiceState.StopPending or
        WindowsBackupServiceState.AccessDenied or
        WindowsBackupServiceState.UnknownProcessDetected);

    /// <summary>
    /// Follows the same branch that ToggleWindowsServiceAsync takes, so the button is enabled
    /// exactly when the action it would perform is allowed.
    /// </summary>
    private bool CanToggleWindowsService => IsWindowsServiceRunning ? CanStopWindowsService : CanStartWindowsService;

    /// <summary>
    /// Order matters. The service state and status are applied first, then history, configuration
    /// counts, coverage warnings and storage usage. Only configuration errors of type
    /// InvalidOperationException and storage fetch failures are absorbed; any other failure, such
    /// as one from the status or history calls, propagates to the caller.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        RefreshWindowsServiceState();
        var status = await serviceControlClient.GetStatusAsync(cancellationToken).ConfigureAwait(true);
        ApplyServiceStatus(status);

        // History is applied after the status so that IsBackupRunning is already current when
        // ApplyHistory decides whether to overwrite RunStatus. At most 10 entries are requested.
        IReadOnlyCollection<BackupRunHistoryItem> history = await serviceControlClient.GetRecentHistoryAsync(10, cancellationToken).ConfigureAwait(true);
        ApplyHistory(history);

        try
        {
            // If the snapshot throws InvalidOperationException, the previous counts stay on screen
            // and the refresh continues.
            BackupConfigurationSnapshot snapshot = await configurationQueryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
            ApplyConfigurationSummary(snapshot);
        }
        catch (InvalidOperationException)
        {
        }

        // A null from TryRead clears the banner through the empty-list path in
        // ApplyDatabaseCoverageWarning.
        ApplyDatabaseCoverageWarning(coverageWarningStore.TryRead());
        // Storage usage is last because it may involve a network call that fails quietly.
        await RefreshStorageUsageAsync(cancellationToken).ConfigureAwait(true);
    }

    private void ApplyConfigurationSummary(BackupConfigurationSnapshot snapshot)
    {
        // Each count is just the size of the matching snapshot collection; nothing is filtered.
        TotalJobCount = snapshot.Jobs.Count;
        TotalStorageTargetCount = snapshot.StorageTargets.Count;
        TotalDatabaseSourceCount = snapshot.DatabaseSources.Count;
        TotalFileSourceCount = snapshot.FileSources.Count;
    }

    private void ApplyDatabaseCoverageWarning(DatabaseCoverageWarningState? state)
    {
        // A null state becomes two empty lists, so the cached lists are never null for
        // ShowDatabaseCoverageDetails.
        var missingWarnings = state?.MissingWarnings ?? Array.Empty<MissingDatabaseWarning>();
        var newNotices = state?.NewDatabaseNotices ?? Array.Empty<NewDatabaseNotice>();
        latestMissingWarnings = missingWarnings;
        latestNewDatabaseNotices = newNotices;
        coverageLastCheckedUtc = state?.LastCheckedUtc;

        // With nothing missing and nothing new, all three banner properties are reset so a
        // resolved warning disappears on the next refresh.
        if (missingWarnings.Count == 0 && newNotices.Count == 0)
        {
            HasDatabaseCoverageWarning = false;
            HasMissingDatabaseWarning = false;
            DatabaseCoverageWarningText = string.Empty;
            return;
        }

        HasDatabaseCoverageWarning = true;
        // New-database notices alone raise the general coverage warning but not
        // HasMissingDatabaseWarning, which lets the view tell the two severities apart.
        HasMissingDatabaseWarning = missingWarnings.Count > 0;
        var parts = new List<string>();
        // For example, source "sql01" missing A and B plus source "sql02" with new database C
        // produces the missing-database part for sql01 and the new-database part for sql02, joined
        // by " · ".
        parts.AddRange(missingWarnings.Select(warning => $"{warning.SourceName}: {string.Join(", ", warning.MissingDatabaseNames)} bulunamadı"));
        parts.AddRange(newNotices.Select(notice => $"{notice.SourceName}: {string.Join(", ", notice.NewDatabaseNames)} (yeni)"));
        DatabaseCoverageWarningText = string.Join(" · ", parts);
    }

    private void ShowDatabaseCoverageDetails()
    {
        // The cast assumes the factory has already set the dialog's DataContext to a
        // DatabaseCoverageDetailsViewModel.
        var dialog = coverageDetailsDialogFactory();
        var viewModel = (DatabaseCoverageDetailsViewModel)dialog.DataContext;
        // Rows come from the lists cached at the last refresh. A warning with no affected jobs
        // gets an explanatory sentence instead of an empty cell.
        viewModel.MissingRows = latestMissingWarnings
            .Select(warning => new MissingDatabaseRow(
                warning.SourceName,
                string.Join(", ", warning.MissingDatabaseNames),
                warning.AffectedJobNames.Count > 0 ? string.Join(", ", warning.AffectedJobNames) : "Şu an bu veritabanını kullanan bir yedekleme işi görünmüyor."))
            .ToList();
        viewModel.NewDatabaseRows = latestNewDatabaseNotices
            .Select(notice => new NewDatabaseRow(notice.SourceName, string.Join(", ", notice.NewDatabaseNames)))
            .ToList();
        // Converted to local time before formatting; with no check time recorded, "-" is shown.
        viewModel.LastCheckedText = coverageLastCheckedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "-";
        themeManager.ApplyCurrent(dialog);
        // ShowDialog is modal, so this command does not return until the dialog closes.
        dialog.ShowDialog();
    }

    private async Task RefreshStorageUsageAsync(CancellationToken cancellationToken)
    {
        // A successful live fetch is saved before it is shown, so a later offline refresh falls
        // back to this newest figure.
        var liveState = await TryFetchLiveStorageUsageAsync(cancellationToken).ConfigureAwait(true);
        if (liveState is not null)
        {
            storageUsageStateStore.Save(liveState);
            ApplyStorageUsageState(liveState);
        }
        else
        {
            ApplyStorageUsageState(storageUsageStateStore.TryRead());
        }
    }

    private async Task<StorageUsageState?> TryFetchLiveStorageUsageAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Without a subscription id there is nothing to query, so null makes the caller fall
            // back to the last saved state.
            var subscriptionId = serviceActivationInfoStore.TryRead()?.SubscriptionId;
            // The subscription id is a nullable value, hence the Value access below once null has
            // been ruled out.
            if (subscriptionId is null)
            {
                return null;
            }

            var fingerprint = fingerprintProvider.GetFingerprint();
            var result = await storageUsageClient.GetStorageUsageAsync(subscriptionId.Value, fingerprint, cancellationToken).ConfigureAwait(true);
            // A null result from the client is treated like a failure and leads to the saved
            // state.
            if (result is null)
            {
                return null;
            }

            // The last argument records when this fetch happened, which is separate from
            // MeasuredAtUtc, the time the platform took the measurement.
            return new StorageUsageState(
                result.HasMeasurement,
                result.SyncQuotaBytes,
                result.SyncUsedBytes,
                result.BackupQuotaBytes,
                result.BackupUsedBytes,
                result.MeasuredAtUtc,
                result.Status ?? string.Empty,
                DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation gives null, so the saved state is shown.
            // Cancellation is allowed to propagate out of RefreshAsync.
            return null;
        }
    }

    private void ApplyStorageUsageState(StorageUsageState? state)
    {
        // A null state occurs when no live value and no saved value exist; every storage field
        // returns to its initial text.
        if (state is null)
        {
            HasStorageUsageMeasurement = false;
            StorageUsageCapacityText = "-";
            StorageUsageUsedText = "-";
            StorageUsagePercentage = 0;
            StorageUsageStatusText = "Henüz ölçüm yok";
            StorageUsageMeasuredAtText = "-";
            return;
        }

        // Sync and backup figures are summed into one bar.
        var quotaBytes = state.SyncQuotaBytes + state.BackupQuotaBytes;
        var usedBytes = state.SyncUsedBytes + state.BackupUsedBytes;
        if (!state.HasMeasurement)
        {
            // Without a measurement, a known quota is still shown as capacity with zero used. With
            // no quota either, the card behaves as if nothing were known.
            HasStorageUsageMeasurement = quotaBytes > 0;
            StorageUsageCapacityText = quotaBytes > 0 ? BackupRunTextFormatter.FormatBytes(quotaBytes) : "-";
            StorageUsageUsedText = quotaBytes > 0 ? BackupRunTextFormatter.FormatBytes(0) : "-";
            StorageUsagePercentage = 0;
            StorageUsageStatusText = "Henüz ölçüm yok";
            StorageUsageMeasuredAtText = "-";
            return;
        }

        HasStorageUsageMeasurement = true;
        StorageUsageCapacityText = BackupRunTextFormatter.FormatBytes(quotaBytes);
        StorageUsageUsedText = BackupRunTextFormatter.FormatBytes(usedBytes);
        // Example: quotas of 10 GB plus 40 GB give 50 GB, and usage of 5 GB plus 20 GB gives 25
        // GB, which is 50%. Usage of 60 GB against 50 GB would compute 120% and is clamped to 100.
        // A zero quota gives 0 instead of dividing by zero.
        StorageUsagePercentage = quotaBytes > 0 ? Math.Clamp(usedBytes * 100.0 / quotaBytes, 0, 100) : 0;
        StorageUsageStatusText = FormatStorageUsageStatus(state.Status);
        // A measurement without a timestamp shows "-" rather than a default date.
        StorageUsageMeasuredAtText = state.MeasuredAtUtc?.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "-";
    }

    /// <summary>
    /// Unrecognized or null status strings fall to the discard arm.
    /// </summary>
    private static string FormatStorageUsageStatus(string? status) => status switch
    {
        "WithinQuota" => "Kota içinde",
        "OverQuotaWarning" => "Kota aşıldı - Uyarı",
        "OverQuotaBlocked" => "Kota aşıldı - Durduruldu",
        _ => "Bilinmiyor"
    };

    private void RefreshWindowsServiceState()
    {
        // Let the controller detect statuses that cannot be queried without a controlling handle (service running
        // under a debugger/console) instead of displaying a misleading "not running".
        WindowsServiceState = windowsServiceController.GetState();
    }

    // Live-status events are raised on a background thread from BackupRunNotificationCenter; bounce onto the UI
    // thread before touching DispatcherObject-bound properties (ServiceStatus, RunStatus, ...).
    private void OnBackgroundActivity(object? sender, EventArgs e) => RequestRefresh();

    /// <summary>
    /// The run fields are set immediately from the event's job name, then a full refresh replaces
    /// them with the service's own status line.
    /// </summary>
    private void OnRunStarted(object? sender, BackupRunStartedEventArgs e)
    {
        Dispatch(() =>
        {
            IsBackupRunning = true;
            ServiceStatus = "Çalışıyor";
            ServiceMessage = $"Yedekleme çalışıyor: {e.JobName}";
            RunStatus = $"Çalışıyor: {e.JobName}";
        });
        RequestRefresh();
    }

    /// <summary>
    /// Runs inline when there is no WPF application or when already on the dispatcher thread;
    /// otherwise the action is queued with BeginInvoke and this method returns before it runs.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// The refresh task is discarded on purpose; SafeRefreshAsync absorbs its exceptions so nothing
    /// goes unobserved.
    /// </summary>
    private void RequestRefresh() => Dispatch(() => _ = SafeRefreshAsync());

    private async Task SafeRefreshAsync()
    {
        try
        {
            // Called without a token, so a background refresh cannot be cancelled.
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Best-effort: a failed refresh will be retried on the next background event.
        }
    }

    private async Task StartWindowsServiceAsync(CancellationToken cancellationToken)
    {
        // Setting the flag disables all three service commands until the finally block clears it.
        IsWindowsServiceActionRunning = true;
        WindowsServiceActionMessage = "Servis başlatılıyor…";
        try
        {
            WindowsServiceActionResult result = await windowsServiceController.StartAsync(cancellationToken).ConfigureAwait(true);
            WindowsServiceActionMessage = result.Message;
        }
        finally
        {
            IsWindowsServiceActionRunning = false;
            // The refresh runs even when StartAsync throws, so the displayed state matches the
            // controller's state after a failed attempt.
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    private async Task StopWindowsServiceAsync(CancellationToken cancellationToken)
    {
        IsWindowsServiceActionRunning = true;
        WindowsServiceActionMessage = "Servis durduruluyor…";
        try
        {
            WindowsServiceActionResult result = await windowsServiceController.StopAsync(cancellationToken).ConfigureAwait(true);
            WindowsServiceActionMessage = result.Message;
        }
        finally
        {
            IsWindowsServiceActionRunning = false;
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The direction is decided at call time from the current state, matching
    /// CanToggleWindowsService.
    /// </summary>
    private Task ToggleWindowsServiceAsync(CancellationToken cancellationToken) =>
        IsWindowsServiceRunning ? StopWindowsServiceAsync(cancellationToken) : StartWindowsServiceAsync(cancellationToken);

    private async Task RunNowAsync(CancellationToken cancellationToken)
    {
        // Set optimistically so run now is disabled while the request is in flight.
        IsBackupRunning = true;
        RunStatus = "Çalışıyor";
        try
        {
            // A null job id is passed here, whereas restart, resume and start over pass a specific
            // job.
            BackupServiceCommandResult result = await serviceControlClient.RunNowAsync(new BackupServiceRunNowCommand(null, Environment.UserName), cancellationToken).ConfigureAwait(true);
            RunStatus = result.Message;
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
        catch
        {
            // A failed request or refresh clears the flag; otherwise the refresh above sets it
            // from the service status.
            IsBackupRunning = false;
            throw;
        }
    }

    private async Task CancelRunAsync(CancellationToken cancellationToken)
    {
        // The id is read once into a local so the cancel request targets the run shown when the
        // command fired, even if a background refresh replaces the snapshot meanwhile.
        var currentRunId = CurrentRunId;
        if (currentRunId is null)
        {
            return;
        }

        // The flag is a plain field, so CanExecuteChanged has to be raised by hand here and in the
        // finally block.
        isCancellingRun = true;
        CancelRunCommand.RaiseCanExecuteChanged();
        RunStatus = "İptal isteği gönderiliyor…";
        try
        {
            var result = await serviceControlClient.CancelAsync(new BackupServiceCancelCommand(currentRunId, Environment.UserName), cancellationToken).ConfigureAwait(true);
            RunStatus = result.Message;
            // The cancel result does not change IsBackupRunning directly; the following refresh
            // sets it from the service status.
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            isCancellingRun = false;
            CancelRunCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task RestartRunAsync(CancellationToken cancellationToken)
    {
        var runId = CurrentRunId;
        // The job id is captured before cancelling, because the refresh after the cancel can clear
        // the snapshot it comes from.
        var jobId = CurrentJobId;
        if (runId is null)
        {
            return;
        }

        isRestartingRun = true;
        RestartRunCommand.RaiseCanExecuteChanged();
        RunStatus = "Yeniden başlatılıyor: durduruluyor…";
        try
        {
            // The cancel result is ignored; the loop below decides when to start the new run.
            await serviceControlClient.CancelAsync(new BackupServiceCancelCommand(runId, Environment.UserName), cancellationToken).ConfigureAwait(true);

            // Wait until the worker reports that no run is active before starting a new one, otherwise the
            // freshly started run would queue behind the one that is still being rolled back.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                // At most 30 polls half a second apart, about 15 seconds. If the run is still
                // reported after that, the loop ends and the new run is requested anyway.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(true);
                var status = await serviceControlClient.GetStatusAsync(cancellationToken).ConfigureAwait(true);
                // Run ids are compared case-insensitively, and a different current run also ends
                // the wait because the cancelled run is no longer the active one.
                if (status.CurrentRun is null || !string.Equals(status.CurrentRun.RunId, runId, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            RunStatus = "Yeniden başlatılıyor: çalıştırılıyor…";
            var result = await serviceControlClient.RunNowAsync(new BackupServiceRunNowCommand(jobId, Environment.UserName), cancellationToken).ConfigureAwait(true);
            RunStatus = result.Message;
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            isRestartingRun = false;
            RestartRunCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task ResumeSelectedRunAsync(CancellationToken cancellationToken)
    {
        // A row without a job id makes the command do nothing, even though CanExecute only checks
        // the checkpoint.
        var jobId = SelectedHistoryRow?.JobId;
        if (string.IsNullOrWhiteSpace(jobId))
        {
            return;
        }

        isResumingRun = true;
        ResumeSelectedRunCommand.RaiseCanExecuteChanged();
        RunStatus = "Kaldığı yerden devam ediliyor…";
        try
        {
            // Resume: true is the only difference from StartOverSelectedRunAsync, which sends the
            // same command without it.
            var result = await serviceControlClient.RunNowAsync(new BackupServiceRunNowCommand(jobId, Environment.UserName, Resume: true), cancellationToken).ConfigureAwait(true);
            RunStatus = result.Message;
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            isResumingRun = false;
            ResumeSelectedRunCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task StartOverSelectedRunAsync(CancellationToken cancellationToken)
    {
        var jobId = SelectedHistoryRow?.JobId;
        if (string.IsNullOrWhiteSpace(jobId))
        {
            return;
        }

        isStartingOverRun = true;
        StartOverSelectedRunCommand.RaiseCanExecuteChanged();
        RunStatus = "Baştan başlatılıyor…";
        try
        {
            var result = await serviceControlClient.RunNowAsync(new BackupServiceRunNowCommand(jobId, Environment.UserName), cancellationToken).ConfigureAwait(true);
            RunStatus = result.Message;
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            isStartingOverRun = false;
            StartOverSelectedRunCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on the displayed strings, so dates match in
    /// the local "g" format and sizes in their formatted text, not as raw values.
    /// </summary>
    private static bool MatchesHistorySearch(BackupRunHistoryRow row, string term) =>
        row.StartedAt.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.Status.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.BackupSize.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.TargetSummary.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.Message.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.SuspiciousReasonsText.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.Sources.Any(source => source.SourceType.Contains(term, StringComparison.OrdinalIgnoreCase) || source.SourceName.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds one row per distinct source of a run, falling back to the run's database name when no
    /// target results exist.
    /// </summary>
    private static IReadOnlyList<BackupRunSourceRow> BuildSourceRows(BackupRunHistoryItem item)
    {
        var rows = new List<BackupRunSourceRow>();
        // Source names are deduplicated case-insensitively, so targets named "Db1" and "db1" give
        // one row carrying the type and size of the first target seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (BackupTargetHistoryItem target in item.TargetResults)
        {
            var sourceName = ResolveSourceName(target, item);
            if (!seen.Add(sourceName))
            {
                continue;
            }

            rows.Add(new BackupRunSourceRow(ResolveSourceType(target.SourceProvider), sourceName, BackupRunTextFormatter.FormatBytes(target.SizeBytes)));
        }

        // Only used when no target produced a row; the row then shows the run's overall backup
        // size.
        if (rows.Count == 0 && !string.IsNullOrWhiteSpace(item.DatabaseName))
        {
            rows.Add(new BackupRunSourceRow("Veritabanı", item.DatabaseName!, BackupRunTextFormatter.FormatBytes(item.BackupSizeBytes)));
        }

        return rows;
    }

    /// <summary>
    /// Falls back from the target's source name to the run's database name, and then to a fixed
    /// unknown-source label.
    /// </summary>
    private static string ResolveSourceName(BackupTargetHistoryItem target, BackupRunHistoryItem item)
        => string.IsNullOrWhiteSpace(target.SourceName) ? item.DatabaseName ?? "Bilinmeyen kaynak" : target.SourceName;

    /// <summary>
    /// Only the provider "FileSystem", in any casing, counts as a file source; every other provider
    /// value is shown as a database.
    /// </summary>
    private static string ResolveSourceType(string sourceProvider)
        => string.Equals(sourceProvider, "FileSystem", StringComparison.OrdinalIgnoreCase) ? "Dosya" : "Veritabanı";

    private void ApplyHistory(IReadOnlyCollection<BackupRunHistoryItem> history)
    {
        // The collection is cleared and refilled in place rather than replaced, which keeps
        // HistoryView and its filter bound to it.
        History.Clear();
        foreach (BackupRunHistoryItem item in history)
        {
            History.Add(new BackupRunHistoryRow(
                item.StartedAt.LocalDateTime.ToString("g"),
                BackupRunTextFormatter.FormatStatus(item.Status),
                item.Message,
                BackupRunTextFormatter.FormatBytes(item.BackupSizeBytes),
                BackupRunTextFormatter.FormatTargetSummary(item.TargetResults),
                BuildSourceRows(item),
                item.IsSuspicious,
                item.SuspiciousReasons is { Count: > 0 }
                    ? string.Join(Environment.NewLine, item.SuspiciousReasons)
                    : string.Empty,
                item.JobId,
                item.HasResumableCheckpoint));
        }

        // The first item of the returned collection is treated as the latest run.
        var latest = history.FirstOrDefault();
        LastBackup = latest?.StartedAt.LocalDateTime.ToString("g") ?? "-";
        // While a backup is running, RunStatus keeps the live status line from ApplyServiceStatus
        // instead of the last finished run's status.
        if (latest is not null && !IsBackupRunning)
        {
            RunStatus = BackupRunTextFormatter.FormatStatus(latest.Status);
        }
    }

    private void ApplyServiceStatus(BackupServiceStatus status)
    {
        ServiceStatus = BackupServiceTextFormatter.FormatState(status.State);
        ServiceMessage = status.Message;
        SetCurrentRunSnapshot(status.CurrentRun);
        // A current run forces IsBackupRunning on and shows the formatted status line. Without
        // one, a Running or Starting service state still counts as running.
        if (status.CurrentRun is not null)
        {
            IsBackupRunning = true;
            RunStatus = BackupServiceTextFormatter.FormatStatusLine(status);
        }
        else
        {
            IsBackupRunning = status.State is BackupServiceState.Running or BackupServiceState.Starting;
        }
    }

    private void SetCurrentRunSnapshot(BackupRunSnapshot? snapshot)
    {
        // The previous id is read before the field is replaced, so the two ids can be compared
        // below.
        var previousRunId = currentRunSnapshot?.RunId;
        currentRunSnapshot = snapshot;
        // Raised on every call because a snapshot with the same run id can still carry new
        // progress.
        OnPropertyChanged(nameof(CurrentRunSnapshot));

        // The id notification and the cancel and restart commands are refreshed only when the run
        // identity changes; comparing null with null counts as no change.
        if (previousRunId != snapshot?.RunId)
        {
            OnPropertyChanged(nameof(CurrentRunId));
            CancelRunCommand.RaiseCanExecuteChanged();
            RestartRunCommand.RaiseCanExecuteChanged();
        }
    }
}
