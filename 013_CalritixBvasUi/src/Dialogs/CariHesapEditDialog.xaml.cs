/*
 * A modal editing window that binds to an edit view model and closes itself when the view model
 * requests it, recording in Saved whether the edit was saved.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class CariHesapEditDialog : ChromelessWindow
{
    public CariHesapEditDialog()
    {
        InitializeComponent();
    }

    public bool Saved { get; private set; }

    public void Initialize(CariHesapEditViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.SaveCommand.NotifyCanExecuteChanged();

        // Removing the handler before adding it keeps repeated Initialize calls with the same view
        // model from attaching it twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool saved)
    {
        Saved = saved;
        // DialogResult is true for both save and cancel, so callers must read Saved to tell them
        // apart.
        DialogResult = true;
        Close();
    }
}
