/*
 * Hosts a backup-job editor wizard bound to the given view model. Wizard Finish and Cancel are
 * forwarded to the view model's commands, and its SaveRequested or CancelRequested events set
 * DialogResult, which closes the modal window.
 */
using System.Windows;
using Syncfusion.Windows.Shared;
using Calritix.Backup.Ui.ViewModels;

namespace Calritix.Backup.Ui.Settings;

public partial class EditBackupJobWindow : ChromelessWindow
{
    public EditBackupJobWindow(BackupJobEditorViewModel viewModel)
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
        // Finish does nothing while SaveCommand cannot execute, so the wizard stays open.
        if (DataContext is BackupJobEditorViewModel viewModel && viewModel.SaveCommand.CanExecute(null))
        {
            viewModel.SaveCommand.Execute(null);
        }
    }

    private void OnWizardCancel(object sender, RoutedEventArgs e)
    {
        if (DataContext is BackupJobEditorViewModel viewModel)
        {
            viewModel.CancelCommand.Execute(null);
        }
    }
}
