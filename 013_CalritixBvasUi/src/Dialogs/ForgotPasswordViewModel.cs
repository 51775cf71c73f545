/*
 * Runs a two-step password reset: step one asks the repository to send a reset code for the
 * trimmed user name, and step two sends that name, the code and the new password to complete it.
 * The toolkit attributes recompute each command's CanExecute whenever an input or busy flag
 * changes. The outcome is reported through CloseRequested, with the trimmed user name on success
 * or null on cancel.
 */
using System;
using System.Threading.Tasks;
using Calritix.Bvas.Core.Interfaces.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Şifremi Unut dialog'unun ViewModel'i — BVAS'ın MVVM pattern'ına uyumlu (ObservableObject + RelayCommand).
/// </summary>
public partial class ForgotPasswordViewModel : ObservableObject
{
    private readonly IUserRepository _userRepository;

    public ForgotPasswordViewModel(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    public string Title => "Şifremi Unuttum";

    // /--- Step 1: Kullanıcı adı gir, kod iste ---
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCodeCommand))]
    private string userName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCodeCommand))]
    private bool isStep1Busy;

    /// <summary>
    /// ShowStep1 is derived as its negation, so exactly one step is visible at a time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStep1))]
    private bool showStep2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStep1Message))]
    private string step1Message = string.Empty;

    public bool ShowStep1 => !ShowStep2;
    public bool HasStep1Message => !string.IsNullOrEmpty(Step1Message);

    [RelayCommand(CanExecute = nameof(CanSendCode))]
    private async Task SendCodeAsync()
    {
        try
        {
            IsStep1Busy = true;
            await _userRepository.RequestPasswordResetAsync(UserName.Trim());
        }
        catch
        {
            // Don't reveal errors to the user
        }
        finally
        {
            // Clearing the busy flag in finally lets CanSendCode re-enable the send button even
            // when the request threw.
            IsStep1Busy = false;
        }

        // Always show the same success message regardless of whether user exists or found email
        Step1Message = "Eğer bu kullanıcı adına kayıtlı bir e-posta varsa, bir kod gönderildi.";
        // This runs after the catch, so step two opens even when the request failed, keeping
        // success and failure indistinguishable.
        ShowStep2 = true;
    }

    /// <summary>
    /// Whitespace-only input such as "  " disables sending, so the trimmed name passed to the
    /// repository is never empty.
    /// </summary>
    private bool CanSendCode() =>
        !string.IsNullOrWhiteSpace(UserName) && !IsStep1Busy;

    // /--- Step 2: Kodu ve yeni parolayı gir ---
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
    private string code = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
    private string newPassword = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
    private string confirmPassword = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
    private bool isStep2Busy;

    [ObservableProperty]
    private string step2ErrorMessage = string.Empty;

    [ObservableProperty]
    private bool hasStep2Error;

    [RelayCommand(CanExecute = nameof(CanResetPassword))]
    private async Task ResetPasswordAsync()
    {
        try
        {
            IsStep2Busy = true;
            // Hides the previous attempt's error while a new attempt is running.
            HasStep2Error = false;

            var result = await _userRepository.CompletePasswordResetAsync(
                UserName.Trim(), Code.Trim(), NewPassword);

            if (!result.Success)
            {
                HasStep2Error = true;
                // Uses this fallback text when the failed result carries no message of its own.
                Step2ErrorMessage = result.ErrorMessage ?? "Kod hatalı veya süresi dolmuş.";
                return;
            }

            // Only a successful reset reports a user name; every error path leaves the dialog
            // open.
            CloseRequested?.Invoke(UserName.Trim());
        }
        catch (Exception ex)
        {
            HasStep2Error = true;
            Step2ErrorMessage = $"Parola sıfırlanamadı: {ex.Message}";
        }
        finally
        {
            IsStep2Busy = false;
        }
    }

    /// <summary>
    /// Passwords are compared exactly and untrimmed, so "abc" versus "abc " keeps the command
    /// disabled.
    /// </summary>
    private bool CanResetPassword() =>
        !string.IsNullOrWhiteSpace(Code) &&
        !string.IsNullOrWhiteSpace(NewPassword) &&
        NewPassword == ConfirmPassword &&
        !IsStep2Busy;

    /// <summary>Dialog kapatılması - username: başarılı reset ise reset edilen username, iptal ise null.</summary>
    public event Action<string?>? CloseRequested;

    /// <summary>
    /// Passing null tells the listener that no reset took place.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(null);
}
