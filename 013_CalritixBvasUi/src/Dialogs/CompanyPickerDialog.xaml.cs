/*
 * Code-behind for the company picker window. It binds the view model and closes when that model
 * raises CloseRequested.
 */
using Calritix.Bvas.Core.Entities;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class CompanyPickerDialog : ChromelessWindow
{
    public CompanyPickerDialog()
    {
        InitializeComponent();
    }

    /// <summary>Kullanıcının seçimi; iptal edilmişse null.</summary>
    public Company? Result { get; private set; }

    public void Initialize(CompanyPickerViewModel viewModel)
    {
        DataContext = viewModel;
        // Removing before adding keeps a repeated Initialize call from subscribing the handler
        // twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(Company? result)
    {
        Result = result;
        // This is true even on cancel, so callers tell cancel apart by Result being null.
        DialogResult = true;
        Close();
    }
}
