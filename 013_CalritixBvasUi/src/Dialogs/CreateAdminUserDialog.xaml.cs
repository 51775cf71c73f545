/*
 * Window half of the first-admin dialog. Initialize binds it to a CreateAdminUserViewModel, and
 * the view model's CloseRequested then sets Created and DialogResult and closes the window.
 */
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class CreateAdminUserDialog : ChromelessWindow
{
    public CreateAdminUserDialog()
    {
        InitializeComponent();
    }

    public bool Created { get; private set; }

    public void Initialize(CreateAdminUserViewModel viewModel)
    {
        DataContext = viewModel;
        // PasswordBox.Password cannot be bound, so each box copies its text into the view model.
        PasswordBox.PasswordChanged += (_, _) => viewModel.Password = PasswordBox.Password;
        ConfirmPasswordBox.PasswordChanged += (_, _) => viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
        // Removing the handler first stops a repeated Initialize with the same view model from
        // handling one close twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool created)
    {
        Created = created;
        DialogResult = created;
        Close();
    }
}
