/*
 * Drives the first-admin form. CreateCommand checks the passwords and the e-mail, creates an admin
 * user through IUserRepository, stores the e-mail when one is given and raises
 * CloseRequested(true); Cancel raises it with false. The dialog pushes both passwords in from its
 * password boxes.
 */
using Calritix.Bvas.Core.Interfaces.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// First administrator of an empty user table: name, optional e-mail (needed for password reset)
/// and password, created as an admin user.
/// </summary>
public partial class CreateAdminUserViewModel : ObservableObject
{
    private readonly IUserRepository _userRepository;

    public event Action<bool>? CloseRequested;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string userName = "admin";

    [ObservableProperty]
    private string? email;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private bool isBusy;

    public string Password { get; set; } = string.Empty;

    public string ConfirmPassword { get; set; } = string.Empty;

    public CreateAdminUserViewModel(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    /// <summary>
    /// UserName and IsBusy changes re-evaluate this, so the button is off while saving or while the
    /// name is blank; the passwords are checked only on click.
    /// </summary>
    private bool CanCreate() => !IsBusy && !string.IsNullOrWhiteSpace(UserName);

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        if (string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Parola girilmelidir.";
            return;
        }

        if (Password != ConfirmPassword)
        {
            ErrorMessage = "Parola ile onayı aynı değil.";
            return;
        }

        // A blank e-mail is allowed; a non-blank one only needs an '@', so 'a@' passes.
        if (!string.IsNullOrWhiteSpace(Email) && !Email.Contains('@'))
        {
            ErrorMessage = "Geçerli bir e-posta adresi girin.";
            return;
        }

        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            // The name is trimmed but the password is passed as typed. If the e-mail update
            // throws, the user already exists and the error is shown with the dialog still open.
            var user = await _userRepository.CreateUserAsync(UserName.Trim(), Password, isAdmin: true);
            if (!string.IsNullOrWhiteSpace(Email))
                await _userRepository.UpdateEmailAsync(user.Id, Email.Trim());

            CloseRequested?.Invoke(true);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Kullanıcı oluşturulamadı: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
