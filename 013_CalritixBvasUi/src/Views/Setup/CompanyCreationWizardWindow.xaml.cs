using Calritix.Bvas.Ui.ViewModels.Setup;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Views.Setup;

/// <summary>
/// Shown at start-up while no active company exists; closes with true once one was created.
/// </summary>
public partial class CompanyCreationWizardWindow : ChromelessWindow
{
    private readonly CompanyCreationWizardViewModel _viewModel;

    public CompanyCreationWizardWindow(CompanyCreationWizardViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool created)
    {
        _viewModel.CloseRequested -= ViewModel_CloseRequested;
        DialogResult = created;
        Close();
    }
}
