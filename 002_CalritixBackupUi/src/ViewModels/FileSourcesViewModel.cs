/*
 * Backs a WPF list screen of file sources. It loads a configuration snapshot from the query
 * service into the observable Sources collection. Adding, editing, deleting and enabling or
 * disabling a source each go through the command service, then reload the whole list with
 * RefreshAsync before setting the status message. SelectedSource and HasItems gate the commands,
 * so their setters re-raise CanExecuteChanged. Searching swaps the filter on the collection's
 * default view, and export writes the rows in Sources to a CSV path picked through the dialog
 * service. Failures other than cancellation are shown through the dialog service.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Data;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class FileSourcesViewModel : ViewModelBase
{
    private readonly IBackupConfigurationQueryService queryService;
    private readonly IBackupConfigurationCommandService commandService;
    private readonly IConfigurationEditorDialogService dialogService;
    /// <summary>
    /// RefreshAsync clears and rebuilds Sources but does not reset this field itself.
    /// </summary>
    private FileSourceRowViewModel? selectedSource;
    private bool hasItems;
    /// <summary>
    /// Shown until the first RefreshAsync completes and overwrites it with a count.
    /// </summary>
    private string statusMessage = "Dosya kaynakları yüklenmedi.";
    private string searchText = string.Empty;

    /// <summary>
    /// Rebuilt from scratch on every refresh: cleared, then refilled with new row instances.
    /// </summary>
    public ObservableCollection<FileSourceRowViewModel> Sources { get; } = [];

    public FileSourcesViewModel(
        IBackupConfigurationQueryService queryService,
        IBackupConfigurationCommandService commandService,
        IConfigurationEditorDialogService dialogService)
    {
        this.queryService = queryService;
        this.commandService = commandService;
        this.dialogService = dialogService;

        NewSourceCommand = new AsyncRelayCommand(NewSourceAsync);
        // Edit, delete and toggle depend only on SelectedSource, which is why its setter re-raises
        // CanExecuteChanged for exactly these three commands.
        EditSelectedSourceCommand = new AsyncRelayCommand(
            EditSelectedSourceAsync,
            () => SelectedSource is not null);
        DeleteSelectedSourceCommand = new AsyncRelayCommand(
            DeleteSelectedSourceAsync,
            () => SelectedSource is not null);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        ToggleSelectedSourceCommand = new AsyncRelayCommand(
            ToggleSelectedSourceAsync,
            () => SelectedSource is not null);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        // Enabled only when there are rows and the search text is non-blank, so both the HasItems
        // and SearchText setters must re-raise CanExecuteChanged.
        SearchCommand = new RelayCommand(
            ExecuteSearch,
            () => HasItems && !string.IsNullOrWhiteSpace(SearchText));
        // The default view is shared with any control bound directly to Sources, so the Filter set
        // later applies there too.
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

    public FileSourceRowViewModel? SelectedSource
    {
        get => selectedSource;
        set
        {
            if (SetProperty(ref selectedSource, value))
            {
                // ToggleSelectedSourceText is computed from the selection and has no backing
                // field, so it needs an explicit change notification here.
                OnPropertyChanged(nameof(ToggleSelectedSourceText));
                EditSelectedSourceCommand.RaiseCanExecuteChanged();
                DeleteSelectedSourceCommand.RaiseCanExecuteChanged();
                ToggleSelectedSourceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// With no selection the comparison null == true is false, so the enable label is shown.
    /// </summary>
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
            if (SetProperty(ref searchText, value))
            {
                SearchCommand.RaiseCanExecuteChanged();
                // Clearing the text drops the filter at once, because SearchCommand is disabled
                // for blank text and could not be used to clear it.
                if (string.IsNullOrWhiteSpace(value))
                {
                    SourcesView.Filter = null;
                    SourcesView.Refresh();
                }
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
        // ConfigureAwait(true) resumes on the UI thread, which is needed because Sources is bound
        // to the view and is modified right after the await.
        BackupConfigurationSnapshot snapshot = await queryService
            .GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(true);
        Sources.Clear();

        foreach (FileSourceSummary source in snapshot.FileSources)
        {
            Sources.Add(new FileSourceRowViewModel(source));
        }

        // An active filter stays on SourcesView across refreshes and is applied to the new rows
        // too.
        StatusMessage = $"{Sources.Count} dosya kaynağı listelendi.";
        HasItems = Sources.Count > 0;
    }

    private async Task NewSourceAsync(CancellationToken cancellationToken)
    {
        BackupConfigurationSnapshot snapshot = await queryService
            .GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(true);
        // A fresh snapshot is fetched only to seed the editor with the configured defaults for a
        // new source.
        FileSourceEditorViewModel editor = new(dialogService, snapshot.FileSourceDefaults);

        // A false result means the dialog was cancelled, so nothing is saved.
        if (!dialogService.ShowFileSourceEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Dosya kaynağı eklendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task EditSelectedSourceAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is null)
        {
            return;
        }

        // The row holds only a summary, so the full detail is re-read by Id; it is null if the
        // source no longer exists.
        FileSourceDetail? detail = await queryService
            .GetFileSourceAsync(SelectedSource.Id, cancellationToken)
            .ConfigureAwait(true);

        if (detail is null)
        {
            StatusMessage = "Seçili dosya kaynağı bulunamadı.";
            return;
        }

        FileSourceEditorViewModel editor = new(dialogService, detail: detail);

        if (!dialogService.ShowFileSourceEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Dosya kaynağı güncellendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task DeleteSelectedSourceAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is null)
        {
            return;
        }

        // Deletion happens only after the user confirms.
        if (!dialogService.Confirm("Seçili dosya kaynağı silinsin mi?", "Dosya Kaynağını Sil"))
        {
            return;
        }

        try
        {
            await commandService.DeleteFileSourceAsync(SelectedSource.Id, cancellationToken).ConfigureAwait(true);
            // The reload sits inside the try, so a failed refresh after a successful delete also
            // shows the delete error dialog.
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = "Dosya kaynağı silindi.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Dosya Kaynağı Silinemedi");
        }
    }

    private async Task SaveEditorAsync(
        FileSourceEditorViewModel editor,
        string successMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            // The saved result is discarded; the list is rebuilt from the query service instead.
            _ = await commandService.SaveFileSourceAsync(editor.ToRequest(), cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = successMessage;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Dosya Kaynağı Kaydedilemedi");
        }
    }

    private async Task ExportAsync(CancellationToken cancellationToken)
    {
        // A null or blank path means the user cancelled the selection, and nothing is written.
        string? path = dialogService.SelectExportPath("dosya-kaynaklari.csv");

        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        StringBuilder builder = new();
        // Text columns are quoted by Escape while the two counts are written unquoted. Rows come
        // from Sources, not SourcesView, so an active search filter does not limit the export.
        builder.AppendLine("Durum,Ad,Dahil,Haric,Sikistirma,Sifreleme");

        foreach (FileSourceRowViewModel row in Sources)
        {
            builder.AppendLine(string.Join(",",
                [
                    Escape(row.StatusText),
                    Escape(row.Name),
                    row.IncludePathCount,
                    row.ExcludePatternCount,
                    Escape(row.CompressText),
                    Escape(row.EncryptText),
                ]));
        }

        try
        {
            await File.WriteAllTextAsync(path, builder.ToString(), cancellationToken).ConfigureAwait(true);
            StatusMessage = "Dosya kaynakları dışa aktarıldı.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            dialogService.ShowError(exception.Message, "Dışa Aktarma Başarısız");
        }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote, e.g. a"b becomes "a""b", so commas
    /// and quotes inside a value stay within one field.
    /// </summary>
    private static string Escape(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private void ExecuteSearch()
    {
        // CanExecute already rules out blank text, so the empty-term branch below only guards
        // direct calls.
        string term = SearchText.Trim();
        SourcesView.Filter = term.Length == 0
            ? null
            : item => item is FileSourceRowViewModel row && MatchesSearch(row, term);
        SourcesView.Refresh();
    }

    /// <summary>
    /// Only the name and the compression and encryption texts are searched, case-insensitively;
    /// status text and counts are not.
    /// </summary>
    private static bool MatchesSearch(FileSourceRowViewModel row, string term) =>
        row.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.CompressText.Contains(term, StringComparison.OrdinalIgnoreCase)
        || row.EncryptText.Contains(term, StringComparison.OrdinalIgnoreCase);

    private async Task ToggleSelectedSourceAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is null)
        {
            return;
        }

        // The target state is fixed before any await, because RefreshAsync replaces the row
        // objects and the messages below must reflect the requested change.
        bool enable = !SelectedSource.IsEnabled;

        try
        {
            await commandService
                .SetFileSourceEnabledAsync(SelectedSource.Id, enable, cancellationToken)
                .ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = enable
                ? "Dosya kaynağı aktif edildi."
                : "Dosya kaynağı pasif edildi.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The error title follows the attempted direction, not the row's current state.
            dialogService.ShowError(
                exception.Message,
                enable ? "Dosya Kaynağı Aktif Edilemedi" : "Dosya Kaynağı Pasif Edilemedi");
        }
    }
}
