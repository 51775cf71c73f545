/*
 * Shows the account edit dialog modally, prefilled from an optional existing account. On save it
 * returns a new account built from the view model; on cancel it returns null. ShowDialog blocks,
 * so the returned task is already complete.
 */
using System.Windows;
using System.Windows.Interop;
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public sealed class CariHesapEditDialogService : ICariHesapEditDialogService
{
    public Task<CariHesap?> ShowAsync(CariHesap? existing)
    {
        var vm = new CariHesapEditViewModel();
        vm.LoadFrom(existing);

        var dialog = new CariHesapEditDialog();
        dialog.Initialize(vm);

        // Centers on screen only when a loaded main window exists and it is not the dialog itself.
        if (!ReferenceEquals(Application.Current.MainWindow, dialog) && Application.Current.MainWindow?.IsLoaded == true)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        dialog.ShowDialog();

        if (!dialog.Saved)
        {
            return Task.FromResult<CariHesap?>(null);
        }

        // The existing account is never modified; only Id and CompanyId are copied, and every
        // other field comes from ApplyTo.
        var result = existing != null
            ? new CariHesap
            {
                Id = existing.Id,
                CompanyId = existing.CompanyId
            }
            : new CariHesap();

        vm.ApplyTo(result);
        return Task.FromResult<CariHesap?>(result);
    }
}
