/*
 * Shows a login window driven by LoginViewModel. The password box's text is pushed into the model
 * on every change. Once the window loads, it sets the initial focus and runs the first-run check.
 * The model's success and close events set DialogResult to true or false and close the window, so
 * a caller can tell how the dialog ended. OnClosed removes all four handlers added in the
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calritix.Bvas.Ui.ViewModels.Login;
using Calritix.Bvas.Ui.Common;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Views.Login;

public partial class LoginView : ChromelessWindow
{
    private readonly LoginViewModel _viewModel;

    public LoginView(LoginViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = _viewModel;

        // PasswordBox.Password cannot be data-bound, so each change is copied into the model by
        // hand.
        PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
        Loaded += LoginView_Loaded;

        _viewModel.LoginSucceeded += ViewModel_LoginSucceeded;
        _viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private async void LoginView_Loaded(object? sender, RoutedEventArgs e)
    {
        // Focus the user name box when no name is prefilled; otherwise go straight to the password
        // box.
        if (string.IsNullOrWhiteSpace(_viewModel.UserName))
        {
            Keyboard.Focus(UserNameTextBox);
        }
        else
        {
            Keyboard.Focus(PasswordBox);
        }

        await _viewModel.CheckForFirstRunAsync();
    }

    private void PasswordBox_PasswordChanged(object? sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordBox.Password;
    }

    private void ViewModel_LoginSucceeded()
    {
        DialogResult = true;
        Close();
    }

    private void ViewModel_CloseRequested()
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        PasswordBox.PasswordChanged -= PasswordBox_PasswordChanged;
        Loaded -= LoginView_Loaded;
        _viewModel.LoginSucceeded -= ViewModel_LoginSucceeded;
        _viewModel.CloseRequested -= ViewModel_CloseRequested;

        base.OnClosed(e);
    }
}
