/*
 * Hosts the change-password window. Initialize binds the view model and copies each password box
 * into its matching view model property as the user types. The window closes when the view model
 * raises CloseRequested, and the outcome is recorded in Saved.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class ChangePasswordDialog : ChromelessWindow
{
    private ChangePasswordViewModel? _viewModel;

    public ChangePasswordDialog()
    {
        InitializeComponent();
    }

    public bool Saved { get; private set; }

    public void Initialize(ChangePasswordViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.SaveCommand.NotifyCanExecuteChanged();
        // PasswordBox.Password is not a dependency property and cannot be bound, so these handlers
        // push each edit into the view model.
        CurrentPasswordBox.PasswordChanged += CurrentPasswordBox_PasswordChanged;
        NewPasswordBox.PasswordChanged += NewPasswordBox_PasswordChanged;
        ConfirmPasswordBox.PasswordChanged += ConfirmPasswordBox_PasswordChanged;
        // Removing before adding keeps a single close subscription if Initialize runs again with
        // the same view model.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void CurrentPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.CurrentPassword = CurrentPasswordBox.Password;
        }
    }

    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.NewPassword = NewPasswordBox.Password;
        }
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
        }
    }

    private void ViewModel_CloseRequested(bool saved)
    {
        Saved = saved;
        // DialogResult is true for both save and cancel, so callers read Saved for the outcome.
        DialogResult = true;
        Close();
    }
}
