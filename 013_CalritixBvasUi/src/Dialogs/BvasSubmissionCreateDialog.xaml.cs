/*
 * Window that hosts the submission-creation view model. Initialize binds the view model and
 * subscribes to its close request, which records Created, sets DialogResult and closes.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class BvasSubmissionCreateDialog : ChromelessWindow
{
    public bool Created { get; private set; }

    public BvasSubmissionCreateDialog()
    {
        InitializeComponent();
    }

    public void Initialize(BvasSubmissionCreateDialogViewModel viewModel)
    {
        DataContext = viewModel;
        // Unsubscribing first stops a repeated Initialize call from attaching the handler twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool created)
    {
        Created = created;
        DialogResult = true;
        Close();
    }
}
