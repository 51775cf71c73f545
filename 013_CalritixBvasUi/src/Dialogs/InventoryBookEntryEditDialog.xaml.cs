/*
 * Edits one inventory book entry through a view model and closes when the view model raises
 * CloseRequested, recording in Saved whether the edit was saved.
 */
using System.Windows;

using Calritix.Bvas.Core.Entities;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Tek bir envanter defteri kaydını düzenleme dialog'u.
/// </summary>
public partial class InventoryBookEntryEditDialog : ChromelessWindow
{
    public InventoryBookEntryEditDialog()
    {
        InitializeComponent();
    }

    public bool Saved { get; private set; }

    public void Initialize(InventoryBookEntryEditViewModel viewModel)
    {
        DataContext = viewModel;
        // Re-evaluates the save command once the loaded view model is bound.
        viewModel.SaveCommand.NotifyCanExecuteChanged();
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool saved)
    {
        Saved = saved;
        DialogResult = true;
        Close();
    }
}
