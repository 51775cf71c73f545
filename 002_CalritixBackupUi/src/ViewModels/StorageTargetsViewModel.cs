/*
 * Backs the storage targets page by loading target summaries into Targets as row view models and
 * driving add, edit, delete, enable/disable, CSV export and search through commands. Every change
 * goes through the command service and is followed by RefreshAsync, which rebuilds the whole list
 * from a fresh snapshot; the action's own status text then replaces the count message. Dialogs
 * come from the dialog service, and failures other than cancellation are shown as error boxes
 * instead of propagating. Search filters TargetsView, the default collection view over Targets,
 * without changing the collection itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Data;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Localization;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

/// <summary>
/// Read-only row built from one StorageTargetSummary; all display texts are fixed at construction,
/// so a change only shows after the list is rebuilt.
/// </summary>
public sealed class StorageTargetRowViewModel : ConfigurationStatusViewModel
{
    public StorageTargetRowViewModel(StorageTargetSummary summary) : base(summary.Id, summary.Name, summary.IsEnabled)
    {
        ProviderText = summary.Provider.GetDisplayName();
        // Blank or whitespace-only locations display as a dash, e.g. an empty string becomes "-".
        Location = string.IsNullOrWhiteSpace(summary.Location) ? "-" : summary.Location;
        ImmutabilityText = summary.HasImmutability ? "Açık" : "Kapalı";
        MaxParallelism = summary.MaxParallelism;
        IsProvisioningManaged = summary.IsProvisioningManaged;
        IsPlatformManaged = summary.IsPlatformManaged;
    }

    public string ProviderText { get; }
    public string Location { get; }
    public string ImmutabilityText { get; }
    public int MaxParallelism { get; }

    public bool IsProvisioningManaged { get; }

    /// <summary>Lisanstaki platform depolamasindan otomatik yonetilen "Platform
    /// Depolama" hedefi; silinemez.</summary>
    public bool IsPlatformManaged { get; }
}

public sealed class StorageTargetsViewModel : ViewModelBase
{
    private readonly IBackupConfigurationQueryService queryService;
    private readonly IBackupConfigurationCommandService commandService;
    private readonly IConfigurationEditorDialogService dialogService;
    private readonly IStorageProviderResolver storageProviderResolver;
    private readonly IStorageProviderCapabilityRegistry capabilityRegistry;
    private StorageTargetRowViewModel? selectedTarget;
    private bool hasItems;
    /// <summary>
    /// Shown until the first RefreshAsync replaces it with the row count.
    /// </summary>
    private string statusMessage = "Hedefler yüklenmedi.";
    private string searchText = string.Empty;

    public ObservableCollection<StorageTargetRowViewModel> Targets { get; } = new();

    public StorageTargetsViewModel(
        IBackupConfigurationQueryService queryService,
        IBackupConfigurationCommandService commandService,
        IConfigurationEditorDialogService dialogService,
        IStorageProviderResolver storageProviderResolver,
        IStorageProviderCapabilityRegistry capabilityRegistry)
    {
        this.queryService = queryService;
        this.commandService = commandService;
        this.dialogService = dialogService;
        this.storageProviderResolver = storageProviderResolver;
        this.capabilityRegistry = capabilityRegistry;

        NewTargetCommand = new AsyncRelayCommand(NewTargetAsync);
        // Edit and toggle need any selection; delete further requires a row that is not
        // platform-managed.
        EditSelectedTargetCommand = new AsyncRelayCommand(EditSelectedTargetAsync, () => SelectedTarget is not null);
        DeleteSelectedTargetCommand = new AsyncRelayCommand(
            DeleteSelectedTargetAsync,
            () => SelectedTarget is { IsPlatformManaged: false });
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        ToggleSelectedTargetCommand = new AsyncRelayCommand(ToggleSelectedTargetAsync, () => SelectedTarget is not null);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        // Enabled only when rows exist and the text is not blank; HasItems and SearchText both
        // raise its CanExecuteChanged.
        SearchCommand = new RelayCommand(ExecuteSearch, () => HasItems && !string.IsNullOrWhiteSpace(SearchText));
        // The default view is shared by controls bound to Targets, so a filter set here hides rows
        // in that list.
        TargetsView = CollectionViewSource.GetDefaultView(Targets);
    }

    /// <summary>Toolbar / StatusBar arama filtresi.</summary>
    public ICollectionView TargetsView { get; }

    public AsyncRelayCommand NewTargetCommand { get; }

    public AsyncRelayCommand EditSelectedTargetCommand { get; }

    public AsyncRelayCommand DeleteSelectedTargetCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand ExportCommand { get; }

    public AsyncRelayCommand ToggleSelectedTargetCommand { get; }

    public RelayCommand SearchCommand { get; }

    public StorageTargetRowViewModel? SelectedTarget
    {
        get => selectedTarget;
        set
        {
            if (SetProperty(ref selectedTarget, value))
            {
                // The toggle caption depends on the selected row's IsEnabled, so it is
                // re-announced with each selection change.
                OnPropertyChanged(nameof(ToggleSelectedTargetText));
                EditSelectedTargetCommand.RaiseCanExecuteChanged();
                DeleteSelectedTargetCommand.RaiseCanExecuteChanged();
                ToggleSelectedTargetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Reads as (IsEnabled ?? false) ? ...: no selection or a disabled row shows "Aktif Yap", an
    /// enabled row "Pasif Yap".
    /// </summary>
    public string ToggleSelectedTargetText => SelectedTarget?.IsEnabled ?? false ? "Pasif Yap" : "Aktif Yap";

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
            if (!SetProperty(ref searchText, value))
            {
                return;
            }

            SearchCommand.RaiseCanExecuteChanged();
            // Clearing the text removes the filter at once; non-blank text is applied only when
            // SearchCommand runs.
            if (string.IsNullOrWhiteSpace(value))
            {
                TargetsView.Filter = null;
                TargetsView.Refresh();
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
        // ConfigureAwait(true) resumes on the UI thread, which the bound ObservableCollection
        // needs for Clear and Add.
        var snapshot = await queryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        // The list is rebuilt from scratch, so the previous row instances are replaced by new ones
        // on each refresh.
        Targets.Clear();
        foreach (var target in snapshot.StorageTargets)
        {
            Targets.Add(new StorageTargetRowViewModel(target));
        }

        // E.g. three targets give "3 hedef listelendi."; the mutating commands overwrite this with
        // their own message afterwards.
        StatusMessage = $"{Targets.Count} hedef listelendi.";
        HasItems = Targets.Count > 0;
    }

    private async Task NewTargetAsync(CancellationToken cancellationToken)
    {
        // The snapshot supplies StorageTargetDefaults for the editor; null as the last argument
        // means a new target.
        var snapshot = await queryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        var editor = new StorageTargetEditorViewModel(
            dialogService,
            storageProviderResolver,
            capabilityRegistry,
            snapshot.StorageTargetDefaults,
            null);
        if (!dialogService.ShowStorageTargetEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Hedef eklendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task EditSelectedTargetAsync(CancellationToken cancellationToken)
    {
        if (SelectedTarget is null)
        {
            return;
        }

        // Loads full detail by Id because the row holds only summary fields; null means the target
        // no longer exists.
        var detail = await queryService.GetStorageTargetAsync(SelectedTarget.Id, cancellationToken).ConfigureAwait(true);
        if (detail is null)
        {
            StatusMessage = "Seçili hedef bulunamadı.";
            return;
        }

        var snapshot = await queryService.GetSnapshotAsync(cancellationToken).ConfigureAwait(true);
        var editor = new StorageTargetEditorViewModel(
            dialogService,
            storageProviderResolver,
            capabilityRegistry,
            snapshot.StorageTargetDefaults,
            detail);
        if (!dialogService.ShowStorageTargetEditor(editor))
        {
            return;
        }

        await SaveEditorAsync(editor, "Hedef güncellendi.", cancellationToken).ConfigureAwait(true);
    }

    private async Task DeleteSelectedTargetAsync(CancellationToken cancellationToken)
    {
        if (SelectedTarget is null)
        {
            return;
        }

        // Repeats the CanExecute rule and tells the user why the platform target cannot be
        // removed.
        if (SelectedTarget.IsPlatformManaged)
        {
            StatusMessage = "\"Platform Depolama\" hedefi aktivasyon lisansından otomatik yönetiliyor, silinemez.";
            return;
        }

        if (!dialogService.Confirm("Seçili hedef silinsin mi?", "Hedefi Sil"))
        {
            return;
        }

        // Cancellation passes through the exception filter and propagates; any other failure, from
        // the delete or the refresh, is shown in an error box.
        try
        {
            // The refresh rebuilds Targets, so the row held in SelectedTarget is no longer one of
            // the listed instances.
            await commandService.DeleteStorageTargetAsync(SelectedTarget.Id, cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = "Hedef silindi.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            dialogService.ShowError(ex.Message, "Hedef Silinemedi");
        }
    }

    private async Task SaveEditorAsync(
        StorageTargetEditorViewModel editor,
        string successMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            // ToRequest turns the accepted editor state into the save request; a failing save
            // skips the refresh and keeps the old status message.
            await commandService.SaveStorageTargetAsync(editor.ToRequest(), cancellationToken)
                .ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = successMessage;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            dialogService.ShowError(ex.Message, "Hedef Kaydedilemedi");
        }
    }

    private async Task ExportAsync(CancellationToken cancellationToken)
    {
        var filePath = dialogService.SelectExportPath("hedefler.csv");
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        var builder = new StringBuilder();
        // Header and rows are comma-separated; the five text columns are quoted by Escape and
        // MaxParallelism is written as a bare number.
        builder.AppendLine("Durum,Ad,Provider,Konum,Immutable,Paralellik");
        // Exports every row in Targets, not only those passing the current search filter.
        foreach (var target in Targets)
        {
            builder.AppendLine(string.Join(",",
                Escape(target.StatusText),
                Escape(target.Name),
                Escape(target.ProviderText),
                Escape(target.Location),
                Escape(target.ImmutabilityText),
                target.MaxParallelism));
        }

        try
        {
            // Writes UTF-8 text and replaces any existing file at the chosen path.
            await File.WriteAllTextAsync(filePath, builder.ToString(), cancellationToken).ConfigureAwait(true);
            StatusMessage = "Hedefler dışa aktarıldı.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            dialogService.ShowError(ex.Message, "Dışa Aktarma Başarısız");
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles inner quotes, e.g. 5" Disk becomes "5"" Disk",
    /// so commas and quotes survive CSV parsing.
    /// </summary>
    private static string Escape(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private void ExecuteSearch()
    {
        // Trims the term, so "  nas " searches for "nas"; a term left empty clears the filter.
        var term = SearchText.Trim();
        TargetsView.Filter = term.Length == 0
            ? null
            : item => item is StorageTargetRowViewModel row && MatchesSearch(row, term);
        TargetsView.Refresh();
    }

    private static bool MatchesSearch(StorageTargetRowViewModel row, string term)
    {
        // Case-insensitive ordinal substring match on name, provider text or location; status and
        // immutability texts are not searched.
        return row.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.ProviderText.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.Location.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private async Task ToggleSelectedTargetAsync(CancellationToken cancellationToken)
    {
        if (SelectedTarget is null)
        {
            return;
        }

        // The target state is fixed before the call, so the success text and error title describe
        // the attempted action even after the list is rebuilt.
        var enable = !SelectedTarget.IsEnabled;
        try
        {
            await commandService.SetStorageTargetEnabledAsync(SelectedTarget.Id, enable, cancellationToken)
                .ConfigureAwait(true);
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            StatusMessage = enable ? "Hedef aktif edildi." : "Hedef pasif edildi.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            dialogService.ShowError(ex.Message, enable ? "Hedef Aktif Edilemedi" : "Hedef Pasif Edilemedi");
        }
    }
}
