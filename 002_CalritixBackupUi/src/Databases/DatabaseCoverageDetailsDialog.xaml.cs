/*
 * Dialog code-behind that shows coverage details from the view model passed to it.
 */
using System.Windows;

namespace Calritix.Backup.Ui.Databases;

public partial class DatabaseCoverageDetailsDialog
{
    public DatabaseCoverageDetailsDialog(DatabaseCoverageDetailsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
