/*
 * Keeps a list screen's records in Items and runs add, edit, copy and delete through abstract
 * hooks. ShowEditDialogAsync gets a record from the user, AddAsync, UpdateAsync and
 * DeleteEntityAsync store it, and GetAllAsync reloads the list. Every change goes through
 * RunAndRefreshAsync, which shows the busy overlay and reports a failure in Status and an error
 * dialog. On success it reloads the list and then sets the success status. Edit, copy and delete
 * are enabled only while SelectedItem is set, and its setter re-queries their CanExecute.
 */
using System.Collections.ObjectModel;

using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.Input;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Bvas.Ui.Common;

/// <summary>
/// Base of the list screens with add / edit / copy / delete: the list, the selection and the CRUD
/// commands, over the storage and dialog calls each screen supplies.
/// </summary>
public abstract class CrudViewModel<T> : BaseViewModel where T : class
{
    private T? _selectedItem;
    private bool _canMakeActive;
    /// <summary>
    /// Starts true, so the import menu is shown until a screen turns it off.
    /// </summary>
    private bool _showImportMenu = true;
    private bool _canImportEDefter;
    private bool _canPullFromErp;

    /// <summary>
    /// Add needs no selection; edit, copy and delete are tied to HasSelection, which the
    /// SelectedItem setter re-announces whenever the selection changes.
    /// </summary>
    protected CrudViewModel()
    {
        AddCommand = new AsyncRelayCommand(AddNewAsync);
        EditCommand = new AsyncRelayCommand(EditSelectedAsync, () => HasSelection);
        CopyCommand = new AsyncRelayCommand(CopySelectedAsync, () => HasSelection);
        DeleteCommand = new AsyncRelayCommand(() => DeleteAsync(), () => HasSelection);
        ImportEDefterCommand = new AsyncRelayCommand(() => ImportEDefterAsync());
        ShowEDefterHistoryCommand = new AsyncRelayCommand(() => ShowEDefterHistoryAsync());
    }

    protected abstract IDialogService DialogService { get; }

    protected abstract IFileDialogService FileDialogService { get; }

    /// <summary>
    /// The same collection instance is cleared and refilled on each reload and is never replaced.
    /// </summary>
    public ObservableCollection<T> Items { get; } = new();

    public T? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // SetProperty returns false when the value is unchanged, so the HasSelection
            // notification and the CanExecute checks run only on a real change.
            if (!SetProperty(ref _selectedItem, value))
                return;

            OnPropertyChanged(nameof(HasSelection));
            EditCommand.NotifyCanExecuteChanged();
            CopyCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
        }
    }

    public bool HasSelection => SelectedItem is not null;

    /// <summary>Set by the view to the grid that lists <see cref="Items"/>.</summary>
    public SfDataGrid? Grid { get; set; }

    public bool CanMakeActive
    {
        get => _canMakeActive;
        set => SetProperty(ref _canMakeActive, value);
    }

    public bool ShowImportMenu
    {
        get => _showImportMenu;
        set => SetProperty(ref _showImportMenu, value);
    }

    public bool CanImportEDefter
    {
        get => _canImportEDefter;
        set => SetProperty(ref _canImportEDefter, value);
    }

    public bool CanPullFromErp
    {
        get => _canPullFromErp;
        set => SetProperty(ref _canPullFromErp, value);
    }

    public IAsyncRelayCommand AddCommand { get; }

    public IAsyncRelayCommand EditCommand { get; }

    public IAsyncRelayCommand CopyCommand { get; }

    public IAsyncRelayCommand DeleteCommand { get; }

    public IAsyncRelayCommand ImportEDefterCommand { get; }

    public IAsyncRelayCommand ShowEDefterHistoryCommand { get; }

    protected abstract Task<IReadOnlyList<T>> GetAllAsync();

    protected abstract Task AddAsync(T entity);

    protected abstract Task UpdateAsync(T entity);

    protected abstract Task DeleteEntityAsync(T entity);

    protected abstract Task<T?> ShowEditDialogAsync(T? existing);

    protected abstract string GetDeleteConfirmationMessage(T entity);

    /// <summary>
    /// Used to match records across reloads and to tell a record that is not yet stored (id 0) from
    /// a stored one.
    /// </summary>
    protected abstract int GetEntityId(T entity);

    /// <summary>
    /// The record the copy dialog starts from; by default the selected record itself.
    /// </summary>
    protected virtual T CreateCopyTemplate(T source) => source;

    public virtual Task ImportEDefterAsync() => Task.CompletedTask;

    public virtual Task ShowEDefterHistoryAsync() => Task.CompletedTask;

    /// <summary>
    /// The first load is a plain refresh; with nothing selected yet, there is no selection to
    /// restore.
    /// </summary>
    public override Task InitializeAsync() => RefreshAsync();

    /// <summary>
    /// Reloads the list and keeps the selection on the record with the same id, when it is still
    /// there.
    /// </summary>
    public override async Task RefreshAsync()
    {
        // The id is read before reloading, since the reloaded list holds new instances; e.g. with
        // record 7 selected, the record with id 7 is selected again afterwards, or nothing if it
        // is gone.
        var selectedId = SelectedItem is null ? (int?)null : GetEntityId(SelectedItem);
        IsBusy = true;
        BusyMessage = "Yükleniyor...";
        try
        {
            // GetAllAsync is awaited before Items is cleared, so a failed load leaves the previous
            // rows in place.
            var items = await GetAllAsync();
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);

            ItemCount = Items.Count;
            SelectedItem = selectedId is null ? null : Items.FirstOrDefault(i => GetEntityId(i) == selectedId);
            LastUpdateText = $"Son güncelleme: {DateTime.Now:dd.MM.yyyy HH:mm}";
            Status = ItemCount > 0 ? $"{ItemCount} kayıt" : "Kayıt bulunamadı";
        }
        catch (Exception ex)
        {
            Status = "Hata: " + ex.Message;
            await DialogService.ShowErrorAsync("CALRITIX BVAS", "Kayıtlar yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, deletes the selected record and reloads the list.
    /// </summary>
    public virtual async Task DeleteAsync()
    {
        // Does nothing without a selection, or unless the user answers Yes to the confirmation.
        if (SelectedItem is not { } entity)
            return;

        var confirm = await DialogService.ShowQuestionAsync("CALRITIX BVAS", GetDeleteConfirmationMessage(entity), "Sil", "Vazgeç");
        if (confirm != MessageDialogResult.Yes)
            return;

        await RunAndRefreshAsync(() => DeleteEntityAsync(entity), "Kayıt silindi.", "Silinemedi");
    }

    private async Task AddNewAsync()
    {
        var created = await ShowEditDialogAsync(null);
        if (created is null)
            return;

        await RunAndRefreshAsync(() => AddAsync(created), "Kayıt eklendi.", "Eklenemedi");
    }

    /// <summary>
    /// A dialog may return a record without an id ("save as copy"), which is then added rather
    /// than updated.
    /// </summary>
    private async Task EditSelectedAsync()
    {
        if (SelectedItem is not { } entity)
            return;

        var edited = await ShowEditDialogAsync(entity);
        if (edited is null)
            return;

        // An id of 0 marks a record that is not yet stored, so it is added instead of updated.
        if (GetEntityId(edited) == 0)
            await RunAndRefreshAsync(() => AddAsync(edited), "Kayıt eklendi.", "Eklenemedi");
        else
            await RunAndRefreshAsync(() => UpdateAsync(edited), "Kayıt güncellendi.", "Güncellenemedi");
    }

    private async Task CopySelectedAsync()
    {
        if (SelectedItem is not { } entity)
            return;

        // With the default template the dialog gets the selected instance itself; whatever the
        // dialog returns is always added, never updated.
        var copy = await ShowEditDialogAsync(CreateCopyTemplate(entity));
        if (copy is null)
            return;

        await RunAndRefreshAsync(() => AddAsync(copy), "Kopya eklendi.", "Kopyalanamadı");
    }

    private async Task RunAndRefreshAsync(Func<Task> action, string successStatus, string failurePrefix)
    {
        IsBusy = true;
        BusyMessage = "Kaydediliyor...";
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // On failure the overlay is cleared before the error dialog is awaited, and the method
            // returns without reloading the list.
            IsBusy = false;
            Status = $"{failurePrefix}: {ex.Message}";
            await DialogService.ShowErrorAsync("CALRITIX BVAS", Status);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Status is set after the reload because RefreshAsync writes its own count status, e.g.
        // "12 kayıt", which the success message then replaces.
        await RefreshAsync();
        Status = successStatus;
    }
}
