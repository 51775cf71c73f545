/*
 * Backs a WPF backup-jobs screen. BackupJobsViewModel loads jobs from the configuration query
 * service, wraps each in a BackupJobRowViewModel and shows them through a filterable collection
 * view, with commands to create, edit, delete, toggle, run, stop, resume, restart and export jobs.
 * Each command calls the command service or the service-control client and then RefreshAsync,
 * which rebuilds every row. The running job is tracked in runningJobId and runningRunId: they are
 * set when a run is requested and corrected by BackupRunNotificationCenter events, which are
 * marshalled to the UI thread first.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Data;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Ui.Shell;
using Calritix.Backup.Ui.Backup;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

/// <summary>
/// Row in a checkable job list: id, name and detail are fixed, and only IsSelected changes and
/// raises a notification.
/// </summary>
public sealed class SelectableJobItem : ViewModelBase
{
    private bool isSelected;

    public SelectableJobItem(string id, string name, string detail)
    {
        Id = id;
        Name = name;
        Detail = detail;
    }

    public string Id { get; }
    public string Name { get; }
    public string Detail { get; }
    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
}

/// <summary>
/// Checkable weekday entry pairing a display label with the value it stands for in a cron
/// expression.
/// </summary>
public sealed class SelectableDayOfWeekItem : ViewModelBase
{
    private bool isSelected;

    public SelectableDayOfWeekItem(string label, string cronValue)
    {
        Label = label;
        CronValue = cronValue;
    }

    public string Label { get; }
    public string CronValue { get; }
    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
}

/// <summary>
/// Display row for one backup job, built once from a BackupJobSummary; only the running and
/// resumable flags change after construction.
/// </summary>
public sealed class BackupJobRowViewModel : ConfigurationStatusViewModel
{
    /// <summary>
    /// Whether the summary allowed running, captured at build time; CanRun also needs the job to be
    /// idle.
    /// </summary>
    private readonly bool staticCanRun;
    private readonly string staticWarningText;
    private bool isRunning;
    private bool hasResumableCheckpoint;

    public BackupJobRowViewModel(BackupJobSummary summary)
        : base(summary.Id, summary.Name, summary.IsEnabled)
    {
        ScheduleText = BackupScheduleTextFormatter.Format(summary.ScheduleKind, summary.CronExpression);
        // A blank or missing cron expression shows as "-", so the column and the CSV export never
        // hold an empty cell.
        CronExpression = string.IsNullOrWhiteSpace(summary.CronExpression) ? "-" : summary.CronExpression;
        SourceSummary = $"{summary.DatabaseSourceCount} veritabanı, {summary.FileSourceCount} dosya seti";
        TargetSummary = $"{summary.StorageTargetCount} hedef";
        staticCanRun = summary.CanRun;
        staticWarningText = ResolveWarningText(summary);
    }

    public string ScheduleText { get; }
    public string CronExpression { get; }
    public string SourceSummary { get; }
    public string TargetSummary { get; }
    /// <summary>
    /// Computed, so it raises no notification of its own; the IsRunning setter raises it.
    /// </summary>
    public bool CanRun => staticCanRun && !IsRunning;

    public bool IsRunning
    {
        get => isRunning;
        set
        {
            // CanRun and WarningText both read IsRunning, so bindings to them are told to re-read
            // whenever it changes.
            if (SetProperty(ref isRunning, value))
            {
                OnPropertyChanged(nameof(CanRun));
                OnPropertyChanged(nameof(WarningText));
            }
        }
    }

    /// <summary>
    /// While running, the fixed warning from ResolveWarningText is replaced by the running message,
    /// and it returns when IsRunning turns false.
    /// </summary>
    public string WarningText => IsRunning ? "Şu an çalışıyor…" : staticWarningText;

    public bool HasResumableCheckpoint
    {
        get => hasResumableCheckpoint;
        set => SetProperty(ref hasResumableCheckpoint, value);
    }

    /// <summary>
    /// Checks run in order and the first match wins, so each row shows one message: a disabled job
    /// with no sources and no targets gets only the "İş pasif." text, and only a job passing all
    /// five checks gets "Çalıştırılabilir.".
    /// </summary>
    private static string ResolveWarningText(BackupJobSummary summary)
    {
        if (!summary.IsEnabled)
        {
            return "İş pasif.";
        }

        if (summary.DatabaseSourceCount + summary.FileSourceCount == 0)
        {
            return "Kaynak seçilmemiş.";
        }

        if (summary.StorageTargetCount == 0)
        {
            return "Hedef seçilmemiş.";
        }

        if (summary.HasInactiveSource)
        {
            return "Pasif kaynak içeriyor.";
        }

        if (summary.HasInactiveTarget)
        {
            return "Pasif hedef içeriyor.";
        }

        return "Çalıştırılabilir.";
    }
}

/// <summary>
/// Screen model for the job list. Rows are rebuilt from scratch on every RefreshAsync, so anything
/// that must survive a refresh, such as the selection or the running job, is kept by id rather than
/// by row reference.
/// </summary>
public sealed class BackupJobsViewModel : ViewModelBase
{
    private readonly IBackupConfigurationQueryService queryService;
    private readonly IBackupConfigurationCommandService commandService;
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly IConfigurationEditorDialogService dialogService;
    private readonly BackupRunNotificationCenter notificationCenter;
    private BackupJobRowViewModel? selectedJob;
    private bool hasItems;
    /// <summary>
    /// Job id of the run the UI takes as active; compared ignoring case everywhere and reapplied to
    /// the rows on each refresh.
    /// </summary>
    private string? runningJobId;
    /// <summary>
    /// Run id from the latest service status event; the stop command needs it because cancellation
    /// is sent per run, not per job.
    /// </summary>
    private string? runningRunId;

    public ObservableCollection<BackupJobRowViewModel> Jobs { get; } = [];

    public BackupJobsViewModel(
        IBackupConfigurationQueryService queryService,
        IBackupConfigurationCommandService commandService,
        IBackupServiceControlClient serviceControlClient,
        IConfigurationEditorDialogService dialogService,
        BackupRunNotificationCenter notificationCenter)
    {
        this.queryService = queryService;
        this.commandService = commandService;
        this.serviceControlClient = serviceControlClient;
        this.dialogService = dialogService;
        this.notificationCenter = notificationCenter;

        NewJobCommand = new AsyncRelayCommand(NewJobAsync);
        // Each predicate reads SelectedJob or its flags, so the SelectedJob setter and
        // SetRunningJobId raise CanExecuteChanged for the matching commands when those change.
        EditSelectedJobCommand = new AsyncRelayCommand(EditSelectedJobAsync, () => SelectedJob is not null);
        DeleteSelectedJobCommand = new AsyncRelayCommand(DeleteSelectedJobAsync, () => SelectedJob is not null);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        RunSelectedJobCommand = new AsyncRelayCommand(RunSelectedJobAsync, () => SelectedJob?.CanRun == true);
        StopSelectedJobCommand = new AsyncRelayCommand(StopSelectedJobAsync, () => SelectedJob?.IsRunning == true);
        // Resume and start over both need a checkpoint on the job's latest run and no run in
        // progress.
        ResumeSelectedJobCommand = new AsyncRelayCommand(ResumeSelectedJobAsync, () => SelectedJob?.HasResumableCheckpoint == true && SelectedJob?.IsRunning != true);
        StartOverSelectedJobCommand = new AsyncRelayCommand(StartOverSelectedJobAsync, () => SelectedJob?.HasResumableCheckpoint == true && SelectedJob?.IsRunning != true);
        ToggleSelectedJobCommand = new AsyncRelayCommand(ToggleSelectedJobAsync, () => SelectedJob is not null);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        // Search is offered only when there are rows and non-blank text; clearing the text removes
        // the filter without this command.
        SearchCommand = new RelayCommand(ExecuteSearch, () => HasItems && !string.IsNullOrWhiteSpace(SearchText));
        // The default view wraps Jobs itself, so a filter set on it stays in force after
        // Jobs.Clear and applies to the rebuilt rows.
        JobsView = CollectionViewSource.GetDefaultView(Jobs);
        // These events may be raised off the UI thread; their handlers go through Dispatch before
        // touching rows.
        this.notificationCenter.RunStarted += OnRunStarted;
        this.notificationCenter.ServiceStatusChanged += OnServiceStatusChanged;
    }

    public ICollectionView JobsView { get; }

    public AsyncRelayCommand NewJobCommand { get; }
    public AsyncRelayCommand EditSelectedJobCommand { get; }
    public AsyncRelayCommand DeleteSelectedJobCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand RunSelectedJobCommand { get; }
    public AsyncRelayCommand StopSelectedJobCommand { get; }
    public AsyncRelayCommand ResumeSelectedJobCommand { get; }
    public AsyncRelayCommand StartOverSelectedJobCommand { get; }
    public AsyncRelayCommand ToggleSelectedJobCommand { get; }
    public AsyncRelayCommand ExportCommand { get; }
    public RelayCommand SearchCommand { get; }

    public BackupJobRowViewModel? SelectedJob
    {
        get => selectedJob;
        set
        {
            // ToggleSelectedJobText and the selection-dependent commands are notified only when
            // the reference actually changes.
            if (SetProperty(ref selectedJob, value))
            {
                OnPropertyChanged(nameof(ToggleSelectedJobText));
                EditSelectedJobCommand.RaiseCanExecuteChanged();
                DeleteSelectedJobCommand.RaiseCanExecuteChanged();
                RunSelectedJobCommand.RaiseCanExecuteChanged();
                StopSelectedJobCommand.RaiseCanExecuteChanged();
                ToggleSelectedJobCommand.RaiseCanExecuteChanged();
                ResumeSelectedJobCommand.RaiseCanExecuteChanged();
                StartOverSelectedJobCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Label for the toggle command: offers to disable an enabled job, and to enable in every other
    /// case, including when nothing is selected.
    /// </summary>
    public string ToggleSelectedJobText => SelectedJob?.IsEnabled == true ? "Pasif Yap" : "Aktif Yap";

    private BackupRunSnapshot? currentRunSnapshot;
    /// <summary>
    /// Read-only for bindings; OnServiceStatusChanged writes the field and raises the notification
    /// by hand.
    /// </summary>
    public BackupRunSnapshot? CurrentRunSnapshot => currentRunSnapshot;

    private string statusMessage = "Yedekleme işleri yüklenmedi.";
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }

    private string searchText = string.Empty;
    public string SearchText
    {
        get => searchText;
        set
        {
            if (!SetProperty(ref searchText, value)) return;
            SearchCommand.RaiseCanExecuteChanged();
            // Clearing the text drops the filter at once, while non-blank text takes effect only
            // when SearchCommand runs.
            if (string.IsNullOrWhiteSpace(value)) { JobsView.Filter = null; JobsView.Refresh(); }
        }
    }

    public bool HasItems { get => hasItems; private set { if (SetProperty(ref hasItems, value)) SearchCommand.RaiseCanExecuteChanged(); } }

    /// <summary>
    /// Reloads configuration and recent history, then rebuilds all rows. ConfigureAwait(true) keeps
    /// each continuation on the calling context, which needs to be the UI thread because Jobs is
    /// bound to the view.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Captured before Jobs.Clear, since the selected row object is thrown away.
        var previousSelectedJobId = SelectedJob?.Id;
        var snapshot = await queryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        // Only the 200 most recent history entries are read, so a job whose latest run is older
        // than those is not marked resumable.
        var history = await serviceControlClient.GetRecentHistoryAsync(200, cancellationToken).ConfigureAwait(true);
        // A job is resumable when its newest entry by StartedAt has a checkpoint: if job A has a
        // 10:00 entry with a checkpoint and an 11:00 entry without one, only the 11:00 entry
        // counts and A is not resumable. Entries without a job id are skipped, and ids are grouped
        // ignoring case.
        var resumableJobIds = new HashSet<string>(
            history
                .Where(item => !string.IsNullOrWhiteSpace(item.JobId))
                .GroupBy(item => item.JobId!, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.StartedAt).First())
                .Where(latest => latest.HasResumableCheckpoint)
                .Select(latest => latest.JobId!),
            StringComparer.OrdinalIgnoreCase);
        Jobs.Clear();

        foreach (var job in snapshot.Jobs)
        {
            // The initializer runs after the constructor, so IsRunning reflects runningJobId as it
            // stands now, including a run that was requested but not yet reported.
            Jobs.Add(new BackupJobRowViewModel(job)
            {
                IsRunning = string.Equals(job.Id, runningJobId, StringComparison.OrdinalIgnoreCase),
                HasResumableCheckpoint = resumableJobIds.Contains(job.Id)
            });
        }

        // Overwrites any earlier message; callers that want their own message set it after this
        // method returns.
        StatusMessage = $"{Jobs.Count} yedekleme işi listelendi.";
        HasItems = Jobs.Count > 0;

        // Reselects by id because the old instance is gone; if the job no longer exists the
        // selection becomes null.
        SelectedJob = previousSelectedJobId is null ? null : Jobs.FirstOrDefault(job => string.Equals(job.Id, previousSelectedJobId, StringComparison.OrdinalIgnoreCase));
        // Raised explicitly because the setter above raises nothing when the selection stays null.
        RunSelectedJobCommand.RaiseCanExecuteChanged();
    }

    private async Task NewJobAsync(CancellationToken cancellationToken)
    {
        var snapshot = await queryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        // A null detail opens the editor for a new job, prefilled from the defaults in the
        // snapshot.
        var editor = new BackupJobEditorViewModel(
            snapshot.DatabaseSources,
            snapshot.FileSources,
            snapshot.StorageTargets,
            snapshot.JobDefaults,
            null);

        // A false result means the dialog was dismissed, and nothing is saved.
        if (!dialogService.ShowBackupJobEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Yedekleme işi eklendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task EditSelectedJobAsync(CancellationToken cancellationToken)
    {
        if (SelectedJob is null)
        {
            return;
        }

        var snapshot = await queryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        // The detail is fetched fresh, so a job removed since the last refresh yields null here.
        var detail = await queryService.GetBackupJobAsync(SelectedJob.Id, cancellationToken).ConfigureAwait(true);
        if (detail is null)
        {
            StatusMessage = "Seçili yedekleme işi bulunamadı.";
            return;
        }

        var editor = new BackupJobEditorViewModel(
            snapshot.DatabaseSources,
            snapshot.FileSources,
            snapshot.StorageTargets,
            snapshot.JobDefaults,
            detail);

        if (!dialogService.ShowBackupJobEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Yedekleme işi güncellendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task DeleteSelectedJobAsync(CancellationToken cancellationToken)
    {
        // Short-circuits, so the confirmation appears only when a job is selected.
        if (SelectedJob is null || !dialogService.Confirm("Seçili yedekleme işi silinsin mi?", "Yedekleme İşini Sil"))
        {
            return;
        }

        try
        {
            await commandService.DeleteBackupJobAsync(SelectedJob.Id, cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            // Set after RefreshAsync, which would otherwise replace it with the row-count message.
            StatusMessage = "Yedekleme işi silindi.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation passes the exception filter above and propagates; any other failure is
            // shown in an error dialog and the list is left as it was.
            dialogService.ShowError(exception.Message, "Yedekleme İşi Silinemedi");
        }
    }

    private async Task SaveEditorAsync(BackupJobEditorViewModel editor, string successMessage, CancellationToken cancellationToken)
    {
        try
        {
            // ToRequest turns the editor state into the save request; an exception there is caught
            // below like a save failure.
            await commandService.SaveBackupJobAsync(editor.ToRequest(), cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = successMessage;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Yedekleme İşi Kaydedilemedi");
        }
    }

    private async Task ToggleSelectedJobAsync(CancellationToken cancellationToken)
    {
        if (SelectedJob is null)
        {
            return;
        }

        // Computed before the try, so the error title below names the direction that was attempted
        // even if the refresh fails.
        var enable = !SelectedJob.IsEnabled;
        try
        {
            await commandService.SetBackupJobEnabledAsync(SelectedJob.Id, enable, cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = enable ? "Yedekleme işi aktif edildi." : "Yedekleme işi pasif edildi.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(
                exception.Message,
                enable ? "Yedekleme İşi Aktif Edilemedi" : "Yedekleme İşi Pasif Edilemedi");
        }
    }

    private async Task RunSelectedJobAsync(CancellationToken cancellationToken)
    {
        // Checked again here so a call without a runnable selection only sets a message and sends
        // nothing.
        if (SelectedJob?.CanRun != true)
        {
            StatusMessage = "Seçili yedekleme işi çalıştırılamaz.";
            return;
        }

        var jobId = SelectedJob.Id;
        // Marked running before the request, so Run is disabled and the row shows the running text
        // while the call is pending.
        SetRunningJobId(jobId);
        var result = await serviceControlClient.RunNowAsync(
            new BackupServiceRunNowCommand(jobId, Environment.UserName, Resume: false), cancellationToken).ConfigureAwait(true);
        // Cleared only if runningJobId still names this job; a status event that arrived during
        // the await may already have replaced it, and that value is kept.
        if (!result.Accepted && string.Equals(runningJobId, jobId, StringComparison.OrdinalIgnoreCase))
        {
            SetRunningJobId(null);
        }

        if (result.Accepted)
        {
            StatusMessage = result.Message;
        }
        else
        {
            dialogService.ShowError(result.Message, "Yedekleme İşi Çalıştırılamadı");
        }

        // Rows are rebuilt even after a rejection, so the flags and the resumable state come from
        // fresh data.
        await RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    private async Task StopSelectedJobAsync(CancellationToken cancellationToken)
    {
        // Needs both the row flag and a run id from a status event, so a run requested here but
        // not yet reported by the service cannot be stopped yet.
        if (SelectedJob?.IsRunning != true || string.IsNullOrWhiteSpace(runningRunId))
        {
            StatusMessage = "Durdurulacak çalışan bir yedekleme bulunamadı.";
            return;
        }

        var result = await serviceControlClient.CancelAsync(
            new BackupServiceCancelCommand(runningRunId, Environment.UserName), cancellationToken).ConfigureAwait(true);
        // The running state is not cleared here; it changes only through a later status event or
        // SetRunningJobId.
        if (result.Accepted)
        {
            StatusMessage = result.Message;
        }
        else
        {
            dialogService.ShowError(result.Message, "Yedekleme İşi Durdurulamadı");
        }

        await RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Same flow as RunSelectedJobAsync but with Resume set to true; its guard depends on the
    /// command's CanExecute predicate, not on CanRun.
    /// </summary>
    private async Task ResumeSelectedJobAsync(CancellationToken cancellationToken)
    {
        if (SelectedJob is null)
        {
            return;
        }

        var jobId = SelectedJob.Id;
        SetRunningJobId(jobId);
        var result = await serviceControlClient.RunNowAsync(
            new BackupServiceRunNowCommand(jobId, Environment.UserName, Resume: true), cancellationToken).ConfigureAwait(true);
        if (!result.Accepted && string.Equals(runningJobId, jobId, StringComparison.OrdinalIgnoreCase))
        {
            SetRunningJobId(null);
        }

        if (result.Accepted)
        {
            StatusMessage = result.Message;
        }
        else
        {
            dialogService.ShowError(result.Message, "Yedekleme İşi Devam Ettirilemedi");
        }

        await RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Sends the same run request as RunSelectedJobAsync with Resume set to false, but is offered
    /// under the checkpoint condition instead of CanRun.
    /// </summary>
    private async Task StartOverSelectedJobAsync(CancellationToken cancellationToken)
    {
        if (SelectedJob is null)
        {
            return;
        }

        var jobId = SelectedJob.Id;
        SetRunningJobId(jobId);
        var result = await serviceControlClient.RunNowAsync(
            new BackupServiceRunNowCommand(jobId, Environment.UserName, Resume: false), cancellationToken).ConfigureAwait(true);
        if (!result.Accepted && string.Equals(runningJobId, jobId, StringComparison.OrdinalIgnoreCase))
        {
            SetRunningJobId(null);
        }

        if (result.Accepted)
        {
            StatusMessage = result.Message;
        }
        else
        {
            dialogService.ShowError(result.Message, "Yedekleme İşi Baştan Çalıştırılamadı");
        }

        await RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Marks the started job as running, on the UI thread.
    /// </summary>
    private void OnRunStarted(object? sender, BackupRunStartedEventArgs e)
        => Dispatch(() => SetRunningJobId(e.JobId));

    /// <summary>
    /// The service status sets the current run: a null CurrentRun clears the run id, the running
    /// job and the snapshot together.
    /// </summary>
    private void OnServiceStatusChanged(object? sender, BackupServiceStatusChangedEventArgs e)
        => Dispatch(() =>
        {
            runningRunId = e.Status.CurrentRun?.RunId;
            SetRunningJobId(e.Status.CurrentRun?.JobId);
            currentRunSnapshot = e.Status.CurrentRun;
            // Raised by hand because CurrentRunSnapshot has no setter.
            OnPropertyChanged(nameof(CurrentRunSnapshot));
        });

    /// <summary>
    /// Runs the action inline when there is no WPF application or the caller is already on the UI
    /// thread; otherwise it queues the action with BeginInvoke and returns before it runs.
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
    /// Moves the running mark between rows, touching only the old and the new row: going from A to
    /// B sets A.IsRunning false and B.IsRunning true, and passing null only clears A. Repeating the
    /// current id, in any letter case, returns early.
    /// </summary>
    private void SetRunningJobId(string? jobId)
    {
        if (string.Equals(runningJobId, jobId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var oldRunningJobId = runningJobId;
        runningJobId = jobId;
        foreach (var job in Jobs)
        {
            if (string.Equals(job.Id, oldRunningJobId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(job.Id, jobId, StringComparison.OrdinalIgnoreCase))
            {
                job.IsRunning = string.Equals(job.Id, jobId, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Each of these predicates reads IsRunning or CanRun, so they are re-queried after the
        // rows change.
        RunSelectedJobCommand.RaiseCanExecuteChanged();
        StopSelectedJobCommand.RaiseCanExecuteChanged();
        ResumeSelectedJobCommand.RaiseCanExecuteChanged();
        StartOverSelectedJobCommand.RaiseCanExecuteChanged();
    }

    private async Task ExportAsync(CancellationToken cancellationToken)
    {
        var path = dialogService.SelectExportPath("yedekleme-isleri.csv");
        // A blank path is treated as a cancelled export.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var content = new StringBuilder();
        content.AppendLine("Durum,Ad,Zamanlama,Cron,Kaynak,Hedef,Calisabilir,Uyari");
        // Exports Jobs rather than JobsView, so rows hidden by the search filter are still
        // written.
        foreach (var job in Jobs)
        {
            // Text fields go through Escape; CanRun is written as the bool's own text, unquoted.
            content.AppendLine(string.Join(",",
                Escape(job.StatusText),
                Escape(job.Name),
                Escape(job.ScheduleText),
                Escape(job.CronExpression),
                Escape(job.SourceSummary),
                Escape(job.TargetSummary),
                job.CanRun,
                Escape(job.WarningText)));
        }

        try
        {
            // Writes the whole file in one call from the built string; a write failure shows an
            // error and leaves StatusMessage unchanged.
            await File.WriteAllTextAsync(path, content.ToString(), cancellationToken).ConfigureAwait(true);
            StatusMessage = "Yedekleme işleri dışa aktarıldı.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Dışa Aktarma Başarısız");
        }
    }

    /// <summary>
    /// Always quotes the field and doubles any embedded quote, so a"b becomes "a""b" and commas or
    /// quotes inside a value stay in one cell.
    /// </summary>
    private static string Escape(string value)
        => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private void ExecuteSearch()
    {
        // The trimmed term is captured by the filter, so later typing does not change the shown
        // rows until the next search, except when the text is cleared.
        var term = SearchText.Trim();
        JobsView.Filter = term.Length == 0 ? null : item => item is BackupJobRowViewModel row && MatchesSearch(row, term);
        JobsView.Refresh();
    }

    /// <summary>
    /// Case-insensitive substring match on the name and the two summary texts only: "2 hedef"
    /// matches a row with two targets, but schedule, cron and warning text are never searched.
    /// </summary>
    private static bool MatchesSearch(BackupJobRowViewModel row, string term)
        => row.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
           || row.SourceSummary.Contains(term, StringComparison.OrdinalIgnoreCase)
           || row.TargetSummary.Contains(term, StringComparison.OrdinalIgnoreCase);
}
