using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Backup.Ui.Recovery;

/// <summary>
/// Bu makinede yerel kopya bulunmadığında buluttaki verilerin geri yüklenmesi için<br/>
/// onay isteyen pencere. Kullanıcı kabul ederse
/// <see cref="CloudRecoveryStartupChecker"/>
/// aktarım başlatır.
/// </summary>
public partial class CloudRecoveryConfirmationDialog : ChromelessWindow
{
    public CloudRecoveryConfirmationDialog(CloudRecoveryConfirmationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window; the cancel button relies on IsCancel, which
        // leaves DialogResult false.
        DialogResult = true;
    }
}
