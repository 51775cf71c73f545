/*
 * Shows the entry edit dialog modally for a new entry (null) or an existing one. It returns a
 * fresh entity carrying the edited values, or null when not saved. All work runs synchronously, so
 * the returned Task is already completed.
 */
using System.Windows;

using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Ui.Dialogs;

public sealed class InventoryBookEntryEditDialogService : IInventoryBookEntryEditDialogService
{
    private readonly IApplicationSettingsStore _settingsStore;

    public InventoryBookEntryEditDialogService(IApplicationSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public Task<InventoryBookEntry?> ShowAsync(InventoryBookEntry? existing)
    {
        var viewModel = new InventoryBookEntryEditViewModel(_settingsStore);
        viewModel.LoadFrom(existing);

        var dialog = new InventoryBookEntryEditDialog();
        dialog.Initialize(viewModel);
        if (!ReferenceEquals(Application.Current.MainWindow, dialog) && Application.Current.MainWindow?.IsLoaded == true)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();
        if (!dialog.Saved)
        {
            return Task.FromResult<InventoryBookEntry?>(null);
        }

        // The existing entry is not modified. For an edit, only its Id is copied into the new
        // object before ApplyTo is called on it.
        var target = existing is null ? new InventoryBookEntry() : new InventoryBookEntry { Id = existing.Id };
        viewModel.ApplyTo(target);
        return Task.FromResult<InventoryBookEntry?>(target);
    }
}
