/*
 * Hosts the database-source editor wizard with the view model as DataContext. Finish and Cancel go
 * through its commands, and its save or cancel events set DialogResult to close the modal. The
 * password box is kept in step with the view model by hand.
 */
using System.Windows;
using Syncfusion.Windows.Shared;
using Calritix.Backup.Ui.ViewModels;

namespace Calritix.Backup.Ui.Settings;

public partial class EditDatabaseSourceWindow : ChromelessWindow
{
    public EditDatabaseSourceWindow(DatabaseSourceEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // PasswordBox.Password cannot be data-bound, so the stored value is copied in once here
        // and OnPasswordChanged copies edits back.
        PasswordBox.Password = viewModel.Password;
        viewModel.SaveRequested += OnSaveRequested;
        viewModel.CancelRequested += OnCancelRequested;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is DatabaseSourceEditorViewModel viewModel)
        {
            viewModel.Password = PasswordBox.Password;
        }
    }

    private void OnSaveRequested(object? sender, EventArgs e) => DialogResult = true;

    private void OnCancelRequested(object? sender, EventArgs e) => DialogResult = false;

    private void OnWizardFinish(object sender, RoutedEventArgs e)
    {
        if (DataContext is DatabaseSourceEditorViewModel viewModel && viewModel.SaveCommand.CanExecute(null))
        {
            viewModel.SaveCommand.Execute(null);
        }
    }

    private void OnWizardCancel(object sender, RoutedEventArgs e)
    {
        if (DataContext is DatabaseSourceEditorViewModel viewModel)
        {
            viewModel.CancelCommand.Execute(null);
        }
    }
}
