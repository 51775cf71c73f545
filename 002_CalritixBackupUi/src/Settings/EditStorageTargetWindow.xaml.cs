/*
 * Hosts the storage-target editor wizard with the view model as DataContext. Finish and Cancel run
 * its SaveCommand and CancelCommand, and its SaveRequested or CancelRequested events set
 * DialogResult to close the modal. Four secrets live in PasswordBox controls: network password,
 * secret access key, Azure account key and cloud client secret. These cannot be data-bound, so the
 * constructor copies each value in and one change handler per box copies edits back.
 */
using System.Windows;
using Syncfusion.Windows.Shared;
using Calritix.Backup.Ui.ViewModels;

namespace Calritix.Backup.Ui.Settings;

public partial class EditStorageTargetWindow : ChromelessWindow
{
    public EditStorageTargetWindow(StorageTargetEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // DataContext is assigned first so that any PasswordChanged raised by these assignments
        // finds the view model and writes the same value back.
        NetworkPasswordBox.Password = viewModel.NetworkPassword;
        SecretAccessKeyBox.Password = viewModel.SecretAccessKey;
        AzureAccountKeyBox.Password = viewModel.AzureAccountKey;
        CloudClientSecretBox.Password = viewModel.CloudClientSecret;
        viewModel.SaveRequested += OnSaveRequested;
        viewModel.CancelRequested += OnCancelRequested;
    }

    private void OnNetworkPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is StorageTargetEditorViewModel viewModel)
        {
            viewModel.NetworkPassword = NetworkPasswordBox.Password;
        }
    }

    private void OnSecretAccessKeyChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is StorageTargetEditorViewModel viewModel)
        {
            viewModel.SecretAccessKey = SecretAccessKeyBox.Password;
        }
    }

    private void OnAzureAccountKeyChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is StorageTargetEditorViewModel viewModel)
        {
            viewModel.AzureAccountKey = AzureAccountKeyBox.Password;
        }
    }

    private void OnCloudClientSecretChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is StorageTargetEditorViewModel viewModel)
        {
            viewModel.CloudClientSecret = CloudClientSecretBox.Password;
        }
    }

    private void OnSaveRequested(object? sender, EventArgs e) => DialogResult = true;

    private void OnCancelRequested(object? sender, EventArgs e) => DialogResult = false;

    private void OnWizardFinish(object sender, RoutedEventArgs e)
    {
        // When SaveCommand cannot execute, Finish is ignored and the wizard stays open.
        if (DataContext is StorageTargetEditorViewModel viewModel && viewModel.SaveCommand.CanExecute(null))
        {
            viewModel.SaveCommand.Execute(null);
        }
    }

    private void OnWizardCancel(object sender, RoutedEventArgs e)
    {
        if (DataContext is StorageTargetEditorViewModel viewModel)
        {
            viewModel.CancelCommand.Execute(null);
        }
    }
}
