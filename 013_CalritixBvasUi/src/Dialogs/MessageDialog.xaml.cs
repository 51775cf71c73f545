/*
 * A chromeless window that binds to a DialogViewModel and closes itself when that view model
 * raises CloseRequested, keeping the reported choice in Result.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class MessageDialog : ChromelessWindow
{
    public MessageDialog()
    {
        InitializeComponent();
    }

    public MessageDialogResult Result { get; private set; }

    public void Initialize(DialogViewModel viewModel)
    {
        DataContext = viewModel;

        // Unsubscribing first stops a repeated Initialize with the same view model from attaching
        // the handler twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(MessageDialogResult result)
    {
        Result = result;
        // DialogResult is true for every outcome, so callers must read Result to learn the actual
        // choice.
        DialogResult = true;
        Close();
    }
}
