using System.Windows;

namespace Calritix.Ded.Desktop.Modules.Pages;

public sealed partial class EnforcementOfficesPage
{
    /// <summary>
    /// Banks belong to a saved office: with no office selected the bank buttons are off and the
    /// hint asks to save the office first. Edit and delete also need a selected bank row.
    /// </summary>
    private void UpdateBankSectionState()
    {
        var hasOffice = _selectedOfficeId is not null;
        var hasBank = hasOffice && SelectedId(_bankGrid) is not null;
        _addBankButton.IsEnabled = hasOffice;
        _editBankButton.IsEnabled = hasBank;
        _deleteBankButton.IsEnabled = hasBank;
        _bankGrid.IsEnabled = hasOffice;
        _bankSectionHint.Visibility = hasOffice ? Visibility.Collapsed : Visibility.Visible;
    }
}
