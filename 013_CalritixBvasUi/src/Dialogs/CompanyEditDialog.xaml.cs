/*
 * Hosts the company edit window: Initialize binds the view model and subscribes once to its
 * CloseRequested, which stores the outcome in Saved and closes the window.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class CompanyEditDialog : ChromelessWindow
{
    public CompanyEditDialog()
    {
        InitializeComponent();
    }

    public bool Saved { get; private set; }

    public void Initialize(CompanyEditViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.SaveCommand.NotifyCanExecuteChanged();
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool saved)
    {
        Saved = saved;
        // Set for both outcomes, so callers read Saved.
        DialogResult = true;
        Close();
    }
}
