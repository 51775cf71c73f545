/*
 * Lists database backup sources in a searchable grid and runs their create, edit, delete,
 * enable/disable and CSV export actions. Each action that changes data goes through the command
 * service and then reloads the whole list with RefreshAsync from a query-service snapshot. Only
 * after that does it set its own status text, which replaces the count message that RefreshAsync
 * writes. The selection decides which row-level commands are enabled. The search filter lives on
 * the default collection view over Sources, so it keeps applying to rows rebuilt by later
 * refreshes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class DatabaseSourcesViewModel : ViewModelBase
{
    private readonly IBackupConfigurationQueryService queryService;
    private readonly IBackupConfigurationCommandService commandService;
    private readonly IConfigurationEditorDialogService dialogService;

    private readonly IDatabaseProviderResolver databaseProviderResolver;

    private DatabaseSourceRowViewModel? selectedSource;
    private bool hasItems;
    /// <summary>
    /// Shown until the first RefreshAsync replaces it with a row count.
    /// </summary>
    private string statusMessage = "Veritabanı kaynakları yüklenmedi.";
    private string searchText = string.Empty;

    /// <summary>
    /// Rebuilt from scratch on every RefreshAsync rather than updated in place, so a row object
    /// taken before a refresh no longer belongs to the collection afterwards.
    /// </summary>
    public ObservableCollection<DatabaseSourceRowViewModel> Sources { get; } = new();

    public DatabaseSourcesViewModel(
        IBackupConfigurationQueryService queryService,
        IBackupConfigurationCommandService commandService,
        IConfigurationEditorDialogService dialogService,
        IDatabaseProviderResolver databaseProviderResolver)
    {
        this.queryService = queryService;
        this.commandService = commandService;
        this.dialogService = dialogService;
        this.databaseProviderResolver = databaseProviderResolver;
        NewSourceCommand = new AsyncRelayCommand(NewSourceAsync);
        // Edit, delete and toggle need a selection; their can-execute state is re-evaluated from
        // the SelectedSource setter.
        EditSelectedSourceCommand = new AsyncRelayCommand(EditSelectedSourceAsync, () => SelectedSource is not null);
        DeleteSelectedSourceCommand = new AsyncRelayCommand(DeleteSelectedSourceAsync, () => SelectedSource is not null);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        ToggleSelectedSourceCommand = new AsyncRelayCommand(ToggleSelectedSourceAsync, () => SelectedSource is not null);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        // Search needs both loaded rows and non-blank text, so the HasItems and SearchText setters
        // each raise this command's can-execute change.
        SearchCommand = new RelayCommand(ExecuteSearch, () => HasItems && !string.IsNullOrWhiteSpace(SearchText));
        // The default view wraps Sources itself, so rows added or cleared there show through this
        // view, and a filter set on it stays in place across refreshes.
        SourcesView = CollectionViewSource.GetDefaultView(Sources);
    }

    public ICollectionView SourcesView { get; }

    public AsyncRelayCommand NewSourceCommand { get; }

    public AsyncRelayCommand EditSelectedSourceCommand { get; }

    public AsyncRelayCommand DeleteSelectedSourceCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand ExportCommand { get; }

    public AsyncRelayCommand ToggleSelectedSourceCommand { get; }

    public RelayCommand SearchCommand { get; }

    public DatabaseSourceRowViewModel? SelectedSource
    {
        get => selectedSource;
        set
        {
            if (SetProperty(ref selectedSource, value))
            {
                // The toggle caption is derived from the selected row's IsEnabled, so it must be
                // re-announced when the selection changes; no selection reads as not enabled and
                // shows the enable caption.
                OnPropertyChanged(nameof(ToggleSelectedSourceText));
                EditSelectedSourceCommand.RaiseCanExecuteChanged();
                DeleteSelectedSourceCommand.RaiseCanExecuteChanged();
                ToggleSelectedSourceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ToggleSelectedSourceText => SelectedSource?.IsEnabled == true
        ? "Pasif Yap"
        : "Aktif Yap";

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Nothing else runs when SetProperty reports the value unchanged.
            if (!SetProperty(ref searchText, value))
            {
                return;
            }

            SearchCommand.RaiseCanExecuteChanged();

            // Clearing the box removes the filter at once, but typing text filters nothing until
            // SearchCommand runs ExecuteSearch.
            if (string.IsNullOrWhiteSpace(value))
            {
                SourcesView.Filter = null;
                SourcesView.Refresh();
            }
        }
    }

    public bool HasItems
    {
        get => hasItems;
        private set
        {
            if (SetProperty(ref hasItems, value))
            {
                SearchCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) resumes on the captured context, so Sources and the bound
        // properties below are changed on the thread that started the refresh.
        var snapshot = await queryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        // The list is cleared only after the snapshot arrives, so a failing query leaves the
        // previous rows in place.
        Sources.Clear();

        foreach (var source in snapshot.DatabaseSources)
        {
            Sources.Add(new DatabaseSourceRowViewModel(source));
        }

        // For example, a snapshot with 3 sources yields 3 rows, this count message and HasItems
        // true; an empty snapshot gives 0 and HasItems false, which disables search.
        StatusMessage = $"{Sources.Count} veritabanı kaynağı listelendi.";
        HasItems = Sources.Count > 0;
    }

    private async Task NewSourceAsync(CancellationToken cancellationToken)
    {
        // A new editor gets only the provider resolver; the edit path also passes the loaded
        // detail.
        var editor = new DatabaseSourceEditorViewModel(databaseProviderResolver);
        if (!dialogService.ShowDatabaseSourceEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Veritabanı kaynağı eklendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task EditSelectedSourceAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is null)
        {
            return;
        }

        // The editor is filled from a fresh detail fetched by Id rather than from the summary row,
        // and a source that is no longer found only updates the status text.
        var detail = await queryService.GetDatabaseSourceAsync(SelectedSource.Id, cancellationToken).ConfigureAwait(true);
        if (detail is null)
        {
            StatusMessage = "Seçili veritabanı kaynağı bulunamadı.";
            return;
        }

        var editor = new DatabaseSourceEditorViewModel(databaseProviderResolver, detail);
        if (!dialogService.ShowDatabaseSourceEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Veritabanı kaynağı güncellendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task DeleteSelectedSourceAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is null)
        {
            return;
        }

        // Nothing is sent unless the user confirms.
        if (!dialogService.Confirm("Seçili veritabanı kaynağı silinsin mi?", "Veritabanı Kaynağını Sil"))
        {
            return;
        }

        try
        {
            // The catch filters here and below exclude cancellation, so it propagates to the
            // command instead of opening an error dialog; any other failure shows a dialog and
            // leaves the status text unchanged.
            await commandService.DeleteDatabaseSourceAsync(SelectedSource.Id, cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            // Set after RefreshAsync so this message overwrites the row-count message it writes.
            StatusMessage = "Veritabanı kaynağı silindi.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Veritabanı Kaynağı Silinemedi");
        }
    }

    private async Task SaveEditorAsync(
        DatabaseSourceEditorViewModel editor,
        string successMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            // Shared by the new and edit paths, which differ only in the success message;
            // ToRequest is read only after the dialog returned true.
            await commandService.SaveDatabaseSourceAsync(editor.ToRequest(), cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = successMessage;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Veritabanı Kaynağı Kaydedilemedi");
        }
    }

    private async Task ExportAsync(CancellationToken cancellationToken)
    {
        // A blank or null path ends the export without writing anything.
        var path = dialogService.SelectExportPath("veritabani-kaynaklari.csv");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Durum,Ad,Provider,Sunucu,Veritabani");
        // Rows come from Sources, not SourcesView, so the export holds every loaded source even
        // while a search filter hides some.
        foreach (var row in Sources)
        {
            // Every field goes through Escape, so commas inside names or server text stay within
            // one column.
            builder.AppendLine(string.Join(",",
                Escape(row.StatusText),
                Escape(row.Name),
                Escape(row.ProviderText),
                Escape(row.Server),
                Escape(row.DatabaseNames)));
        }

        try
        {
            // Writes the whole CSV text in one call, replacing any existing file at that path.
            await System.IO.File.WriteAllTextAsync(path, builder.ToString(), cancellationToken).ConfigureAwait(true);
            StatusMessage = "Veritabanı kaynakları dışa aktarıldı.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Dışa Aktarma Başarısız");
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it, so a"b becomes "a""b".
    /// </summary>
    private static string Escape(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private void ExecuteSearch()
    {
        // The term is trimmed before matching; a term that trims to empty removes the filter
        // instead of filtering.
        var term = SearchText.Trim();
        SourcesView.Filter = term.Length == 0
            ? null
            : item => item is DatabaseSourceRowViewModel row && MatchesSearch(row, term);
        SourcesView.Refresh();
    }

    /// <summary>
    /// Case-insensitive substring match over name, server, database names and provider text; a hit
    /// in any one field keeps the row, so the term "prod" keeps a row whose server is "PROD-SQL01".
    /// </summary>
    private static bool MatchesSearch(DatabaseSourceRowViewModel row, string term)
    {
        return row.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.Server.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.DatabaseNames.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.ProviderText.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private async Task ToggleSelectedSourceAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is null)
        {
            return;
        }

        // The target state is read from the row once, before any await, and the same value drives
        // the request, the success text and the error caption.
        var enable = !SelectedSource.IsEnabled;

        try
        {
            await commandService.SetDatabaseSourceEnabledAsync(SelectedSource.Id, enable, cancellationToken)
                .ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = enable ? "Veritabanı kaynağı aktif edildi." : "Veritabanı kaynağı pasif edildi.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(
                exception.Message,
                enable ? "Veritabanı Kaynağı Aktif Edilemedi" : "Veritabanı Kaynağı Pasif Edilemedi");
        }
    }
}
