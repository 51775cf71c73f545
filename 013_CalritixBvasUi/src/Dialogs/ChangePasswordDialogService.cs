/*
 * Runs the change-password flow for the signed-in user. Without a user name it shows a warning and
 * returns false. Otherwise it builds the view model and window, shows the window modally and shows
 * a success message after a save. The dialog's Saved flag is returned.
 */
using System.Windows;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Ui.Dialogs;

public sealed class ChangePasswordDialogService : IChangePasswordDialogService
{
    private readonly IUserRepository _userRepository;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;

    public ChangePasswordDialogService(
        IUserRepository userRepository,
        ICurrentUserService currentUserService,
        IDialogService dialogService)
    {
        _userRepository = userRepository;
        _currentUserService = currentUserService;
        _dialogService = dialogService;
    }

    public async Task<bool> ShowAsync()
    {
        string? userName = _currentUserService.UserName;
        if (string.IsNullOrWhiteSpace(userName))
        {
            await _dialogService.ShowWarningAsync("Parolayı Değiştir", "Oturum açan kullanıcı bulunamadı.");
            return false;
        }

        ChangePasswordViewModel viewModel = new(_userRepository, userName);
        ChangePasswordDialog dialog = new();
        dialog.Initialize(viewModel);
        // The main window becomes the owner only when it is loaded and is not the dialog itself;
        // otherwise the dialog opens without an owner.
        if (Application.Current.MainWindow is { IsLoaded: true } && !ReferenceEquals(Application.Current.MainWindow, dialog))
        {
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Blocks until the window closes; Saved stays false if the window is closed without the
        // view model requesting it.
        dialog.ShowDialog();
        if (dialog.Saved)
        {
            await _dialogService.ShowSuccessAsync("Parolayı Değiştir", "Parolanız değiştirildi.");
        }

        return dialog.Saved;
    }
}
