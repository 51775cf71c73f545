/*
 * Hosts the file-source editor wizard bound to the given view model. Finish runs SaveCommand only
 * when it can execute, and Cancel always runs CancelCommand. The view model's SaveRequested or
 * CancelRequested events set DialogResult, which closes the modal window with true or false.
 */
using System.Windows;
using Syncfusion.Windows.Shared;
using Calritix.Backup.Ui.ViewModels;

namespace Calritix.Backup.Ui.Settings;

public partial class EditFileSourceWindow : ChromelessWindow
{
    public EditFileSourceWindow(FileSourceEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.SaveRequested += OnSaveRequested;
        viewModel.CancelRequested += OnCancelRequested;
    }

    private void OnSaveRequested(object? sender, EventArgs e) => DialogResult = true;

    private void OnCancelRequested(object? sender, EventArgs e) => DialogResult = false;

    private void OnWizardFinish(object sender, RoutedEventArgs e)
    {
        // While saving is not allowed, Finish leaves the wizard open.
        if (DataContext is FileSourceEditorViewModel viewModel && viewModel.SaveCommand.CanExecute(null))
        {
            viewModel.SaveCommand.Execute(null);
        }
    }

    private void OnWizardCancel(object sender, RoutedEventArgs e)
    {
        if (DataContext is FileSourceEditorViewModel viewModel)
        {
            viewModel.CancelCommand.Execute(null);
        }
    }
}
