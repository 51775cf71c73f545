/*
 * Prepares a view model from the current company's fiscal years and an optional existing account,
 * shows the edit dialog modally, and returns an account only if the dialog reports a save.
 * Cancelling yields null. Edits are written to a fresh BankAccount that copies just the Id of the
 * existing one, so the passed-in instance is left untouched.
 */
using System.Windows;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Ui.Dialogs;

public sealed class BankAccountEditDialogService : IBankAccountEditDialogService
{
    private readonly IFiscalYearErpSettingRepository _fiscalYearRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public BankAccountEditDialogService(
        IFiscalYearErpSettingRepository fiscalYearRepository,
        ICurrentCompanyContext companyContext)
    {
        _fiscalYearRepository = fiscalYearRepository;
        _companyContext = companyContext;
    }

    public async Task<BankAccount?> ShowAsync(BankAccount? existing)
    {
        var viewModel = new BankAccountEditViewModel();
        var years = await _fiscalYearRepository.GetAllAsync(_companyContext.CompanyId);
        viewModel.SetAvailableFiscalYears(years.Select(f => f.FiscalYear));
        viewModel.LoadFrom(existing);

        var dialog = new BankAccountEditDialog();
        dialog.Initialize(viewModel);

        var owner = Application.Current.MainWindow;
        // The main window becomes the owner, and the dialog centres on it, only if it exists, is a
        // different window and has loaded; otherwise the dialog opens at its default position.
        if (owner != null && !ReferenceEquals(owner, dialog) && owner.IsLoaded)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();

        if (!dialog.Saved)
            return null;

        var result = existing is not null
            ? new BankAccount { Id = existing.Id }
            : new BankAccount();
        viewModel.ApplyTo(result);
        return result;
    }
}
