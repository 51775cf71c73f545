using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// ForgotPasswordDialog.xaml için code-behind.
/// ViewModel Initialize() ile bağlanır; dialog sadece parola kutularını ve
/// kapatma mantığını yönetir.
/// </summary>
public partial class ForgotPasswordDialog : ChromelessWindow
{
    private ForgotPasswordViewModel? _viewModel;

    public ForgotPasswordDialog()
    {
        InitializeComponent();
    }

    /// <summary>Kapandıktan sonra servis okuyor — işlem başarılıysa kullanıcı adı, iptalse null.</summary>
    public string? ResetUserName { get; private set; }

    /// <summary>
    /// ViewModel'i bağlar ve CanExecute'ları ilk kez hesaplar. Servis, ShowDialog
    /// öncesinde bu metodu çağırır.
    /// </summary>
    public void Initialize(ForgotPasswordViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        // The commands' CanExecute is re-evaluated here, so the buttons reflect the initial empty
        // fields before the dialog is shown.
        viewModel.SendCodeCommand.NotifyCanExecuteChanged();
        viewModel.ResetPasswordCommand.NotifyCanExecuteChanged();

        // PasswordBox.Password DependencyProperty değil → binding ile bağlanamaz;
        // değer PasswordChanged event'i ile ViewModel'e aktarılır.
        NewPasswordBox.PasswordChanged += NewPasswordBox_PasswordChanged;
        ConfirmPasswordBox.PasswordChanged += ConfirmPasswordBox_PasswordChanged;

        // Detaching first keeps a repeated Initialize with the same view model from closing the
        // dialog twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordChanged can fire before Initialize has bound a view model; such changes are
        // dropped.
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

    /// <summary>
    /// Cancel also arrives here with null, so DialogResult is true for both outcomes; callers must
    /// check ResetUserName, not DialogResult.
    /// </summary>
    private void ViewModel_CloseRequested(string? resetUserName)
    {
        ResetUserName = resetUserName;
        DialogResult = true;
        Close();
    }
}
