/*
 * Code-behind for the storage targets view, which only loads its XAML-defined components.
 */
namespace Calritix.Backup.Ui.Views;

public partial class StorageTargetsView : System.Windows.Controls.UserControl
{
    public StorageTargetsView()
    {
        InitializeComponent();
    }
}
