/*
 * Shows a modal user-editing window and returns the user it produces. The service builds a view
 * model from the existing user, awaits its company list, hands it to the dialog, then blocks in
 * ShowDialog. The dialog copies password text into the view model and closes when the view model
 * raises CloseRequested, storing the user it passes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Ui.ViewModels;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class UserEditDialog : ChromelessWindow
{
    private UserEditViewModel _viewModel;

    public bool Saved { get; private set; }

    public User Result { get; private set; }

    public UserEditDialog()
    {
        InitializeComponent();
    }

    public void Initialize(UserEditViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        // Re-queries the Save command's CanExecute so the button reflects the freshly loaded data.
        viewModel.SaveCommand.NotifyCanExecuteChanged();

        // PasswordBox.Password cannot be data-bound, so each box pushes its text into the view
        // model on every change.
        PasswordBox.PasswordChanged += (_, _) => viewModel.Password = PasswordBox.Password;
        ConfirmPasswordBox.PasswordChanged += (_, _) => viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
        ResetNewPasswordBox.PasswordChanged += (_, _) =>
            viewModel.ResetNewPassword = ResetNewPasswordBox.Password;
        ResetConfirmPasswordBox.PasswordChanged += (_, _) =>
            viewModel.ResetConfirmPassword = ResetConfirmPasswordBox.Password;

        // Detaching first keeps this handler attached only once if Initialize runs again with the
        // same view model.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(User result)
    {
        // A null result still closes the dialog with DialogResult true, but leaves Saved false and
        // Result null.
        Saved = result != null;
        Result = result;
        DialogResult = true;
        Close();
    }
}

public sealed class UserEditDialogService : IUserEditDialogService
{
    private readonly Core.Interfaces.Persistence.IUserRepository _userRepository;
    private readonly Core.Interfaces.Persistence.ICompanyRepository _companyRepository;
    private readonly Core.Interfaces.Persistence.IUserCompanyRepository _userCompanyRepository;

    public UserEditDialogService(
        Core.Interfaces.Persistence.IUserRepository userRepository,
        Core.Interfaces.Persistence.ICompanyRepository companyRepository,
        Core.Interfaces.Persistence.IUserCompanyRepository userCompanyRepository)
    {
        _userRepository = userRepository;
        _companyRepository = companyRepository;
        _userCompanyRepository = userCompanyRepository;
    }

    public async System.Threading.Tasks.Task<User> ShowAsync(User existing)
    {
        var viewModel = new UserEditViewModel(_userRepository, _companyRepository, _userCompanyRepository);
        viewModel.LoadFrom(existing);
        await viewModel.InitializeCompaniesAsync();

        var dialog = new UserEditDialog();
        dialog.Initialize(viewModel);

        // Ownership and centring apply only when a loaded main window exists and is not this
        // dialog.
        if (!ReferenceEquals(Application.Current.MainWindow, dialog)
            && (Application.Current.MainWindow?.IsLoaded ?? false))
        {
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();
        // This is null if the window was closed without CloseRequested or with a null result.
        return dialog.Result;
    }
}
