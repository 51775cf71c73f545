/*
 * Modal that collects a new encryption password. The Change button, or Enter in a field, runs
 * three checks in order: the current password equals the one passed to the constructor, the new
 * password is non-empty, and the new and confirm entries match. Only when all pass is NewPassword
 * set and the dialog closed with true. Each failure shows a message in ErrorText, clears or
 * focuses the field at fault and leaves the window open.
 */
using System.Windows;
using System.Windows.Input;
using Syncfusion.Windows.Shared;
using UiControls = System.Windows.Controls;

namespace Calritix.Backup.Ui.Settings;

/// <summary>
/// "Change encryption password" modal. Returns the user's confirmed <see cref="NewPassword"/>
/// after validating the current password and the new/confirm pair.
/// </summary>
public partial class ChangeEncryptionPasswordWindow : ChromelessWindow
{
    /// <summary>
    /// Kept only to compare against what the user types; the comparison is ordinal, so "abc" and
    /// "ABC" do not match.
    /// </summary>
    private readonly string currentPassword;

    public ChangeEncryptionPasswordWindow(string currentPassword)
    {
        this.currentPassword = currentPassword;
        InitializeComponent();
        Loaded += (_, _) => CurrentPasswordInput.Focus();
    }

    /// <summary>
    /// Stays empty unless validation succeeded, so callers should read it only after a true dialog
    /// result.
    /// </summary>
    public string NewPassword { get; private set; } = string.Empty;

    private void OnChangeClick(object sender, RoutedEventArgs e)
    {
        if (!string.Equals(CurrentPasswordInput.Password, currentPassword, StringComparison.Ordinal))
        {
            ShowError("Mevcut parola yanlış.");
            CurrentPasswordInput.Clear();
            CurrentPasswordInput.Focus();
            return;
        }

        if (string.IsNullOrEmpty(NewPasswordInput.Password))
        {
            ShowError("Yeni parola boş olamaz.");
            NewPasswordInput.Focus();
            return;
        }

        if (!string.Equals(NewPasswordInput.Password, ConfirmPasswordInput.Password, StringComparison.Ordinal))
        {
            ShowError("Yeni parolalar birbiriyle eşleşmiyor.");
            ConfirmPasswordInput.Clear();
            ConfirmPasswordInput.Focus();
            return;
        }

        NewPassword = NewPasswordInput.Password;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnChangeClick(sender, e);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
