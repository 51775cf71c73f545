/*
 * Loads its XAML markup only and sets no DataContext in code.
 */
using System.Windows.Controls;

namespace Calritix.Backup.Ui.Views;

public partial class DatabaseSourcesView : UserControl
{
    public DatabaseSourcesView()
    {
        InitializeComponent();
    }
}
