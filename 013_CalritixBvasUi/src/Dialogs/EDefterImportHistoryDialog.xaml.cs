/*
 * Code-behind for the modal import history window. Initialize binds a view model and subscribes to
 * its close request, and the window's Loaded handler starts the view model's asynchronous load.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class EDefterImportHistoryDialog : ChromelessWindow
{
    private EDefterImportHistoryViewModel? _viewModel;

    public EDefterImportHistoryDialog()
    {
        InitializeComponent();
    }

    public void Initialize(EDefterImportHistoryViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;

        // Removing the handler before adding it means calling Initialize twice with the same view
        // model still leaves only one subscription.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested()
    {
        // Setting DialogResult ends the modal loop, so ShowDialog returns true.
        DialogResult = true;
        Close();
    }

    private async void EDefterImportHistoryDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // If Initialize has not run yet, Loaded does nothing.
        if (_viewModel is not null)
        {
            await _viewModel.LoadAsync();
        }
    }
}
