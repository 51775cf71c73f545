/*
 * Holds the three password fields and the save and cancel commands for the change-password window.
 * SaveAsync asks the repository to change the password of the user given at construction. It shows
 * an error for a wrong current password or a thrown exception, and raises CloseRequested(true)
 * only on success. Cancel raises CloseRequested(false).
 */
using Calritix.Bvas.Core.Interfaces.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class ChangePasswordViewModel : ObservableObject
{
    private readonly IUserRepository _userRepository;
    private readonly string _userName;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string currentPassword = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string newPassword = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string confirmPassword = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private bool hasError;

    public ChangePasswordViewModel(IUserRepository userRepository, string userName)
    {
        _userRepository = userRepository;
        _userName = userName;
    }

    public string Title => "Parolayı Değiştir";

    public event Action<bool>? CloseRequested;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        try
        {
            // HasError is cleared before each attempt so a stale message is hidden; IsBusy is
            // reset in finally on every path, including the early return.
            IsBusy = true;
            HasError = false;
            bool changed = await _userRepository.ChangePasswordAsync(_userName, CurrentPassword, NewPassword);
            // A false result is taken to mean a wrong current password; the window stays open so
            // the user can try again.
            if (!changed)
            {
                HasError = true;
                ErrorMessage = "Mevcut parolanız hatalı.";
                return;
            }

            CloseRequested?.Invoke(true);
        }
        catch (Exception ex)
        {
            HasError = true;
            ErrorMessage = "Parola değiştirilemedi: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }

    /// <summary>
    /// Example: current "a", new "b" and confirm "b" enable Save; confirm "c" or new "a" disables
    /// it. The comparisons are exact, including case.
    /// </summary>
    private bool CanSave()
    {
        return !string.IsNullOrWhiteSpace(CurrentPassword)
            && !string.IsNullOrWhiteSpace(NewPassword)
            && NewPassword == ConfirmPassword
            && NewPassword != CurrentPassword;
    }
}
