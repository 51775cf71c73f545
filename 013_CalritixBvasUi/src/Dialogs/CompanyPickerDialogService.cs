/*
 * Shows the company picker modally and returns the chosen company, or null. It builds the view
 * model with the cancel option and list, binds it to a new dialog, and reads the dialog's Result
 * after it closes.
 */
using Calritix.Bvas.Core.Entities;
using WpfApplication = System.Windows.Application;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>Birden fazla şirket varken hangisiyle devam edileceğini soran penceresinin gerçekten render edildiği yer.</summary>
public sealed class CompanyPickerDialogService : ICompanyPickerDialogService
{
    public Task<Company?> ShowAsync(IReadOnlyList<Company> companies, Company? preselected = null, bool allowCancel = true)
    {
        // AllowCancel is set at construction, before the list is loaded.
        var vm = new CompanyPickerViewModel { AllowCancel = allowCancel };
        vm.LoadFrom(companies, preselected);

        var dialog = new CompanyPickerDialog();
        dialog.Initialize(vm);
        // The same owner-centering condition as the edit dialog: the main window must exist, be
        // loaded and not be this dialog.
        if (!ReferenceEquals(System.Windows.Application.Current.MainWindow, dialog)
            && System.Windows.Application.Current.MainWindow is { IsLoaded: true })
        {
            dialog.WindowStartupLocation = WpfWindowStartupLocation.CenterOwner;
        }
        dialog.ShowDialog();
        // Result stays null if the user cancelled or closed the window without confirming.
        return Task.FromResult(dialog.Result);
    }
}
