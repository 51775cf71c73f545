/*
 * Shows the company add/edit form modally and turns the user's input into a Company, or returns
 * null when the form is not saved. The view model is filled from the existing record, the dialog
 * runs, and only a saved form produces an entity.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>Şirket ekleme/düzenleme penceresinin aslında render edildiği yer.</summary>
public sealed class CompanyEditDialogService : ICompanyEditDialogService
{
    public Task<Company?> ShowAsync(Company? existing)
    {
        var vm = new CompanyEditViewModel();
        vm.LoadFrom(existing);

        var dialog = new CompanyEditDialog();
        dialog.Initialize(vm);
        // Centering on the owner applies only when a main window exists, is loaded and is not this
        // dialog; otherwise the default startup location is kept.
        if (!ReferenceEquals(System.Windows.Application.Current.MainWindow, dialog)
            && System.Windows.Application.Current.MainWindow is { IsLoaded: true })
        {
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }
        // ShowDialog blocks until the window closes, so the returned Task is always already
        // completed.
        dialog.ShowDialog();

        if (!dialog.Saved)
            return Task.FromResult<Company?>(null);

        // In edit mode a fresh entity gets only the Id copied, so the caller's existing instance
        // is never modified here.
        var result = existing is null ? new Company() : new Company { Id = existing.Id };
        vm.ApplyTo(result);
        return Task.FromResult<Company?>(result);
    }
}
