/*
 * Hosts the bank-account edit form with the view model as DataContext; when the view model raises
 * CloseRequested, the window records whether a save happened, sets DialogResult and closes.
 */
using System.Windows;
using System.Windows.Threading;
using Calritix.Bvas.Core.Entities;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class BankAccountEditDialog : ChromelessWindow
{
    public BankAccountEditDialog()
    {
        InitializeComponent();
    }

    public bool Saved { get; private set; }

    public void Initialize(BankAccountEditViewModel viewModel)
    {
        DataContext = viewModel;

        viewModel.SaveCommand.NotifyCanExecuteChanged();

        // Removing the handler first keeps a repeated Initialize call with the same view model
        // from subscribing twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool saved)
    {
        Saved = saved;
        DialogResult = true;
        Close();
    }
}
