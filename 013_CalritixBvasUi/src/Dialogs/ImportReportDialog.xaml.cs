/*
 * Shows an import report and closes when its view model asks.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class ImportReportDialog : ChromelessWindow
{
    public ImportReportDialog()
    {
        InitializeComponent();
    }

    public void Initialize(ImportReportViewModel viewModel)
    {
        DataContext = viewModel;

        // Unsubscribing first keeps repeated Initialize calls with the same view model from
        // attaching the handler twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested()
    {
        DialogResult = true;
        Close();
    }
}
