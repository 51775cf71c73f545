using System.Windows;
using System.Windows.Input;
using Syncfusion.Windows.Shared;
using UiControls = System.Windows.Controls;

namespace Calritix.Backup.Ui.Settings;

/// <summary>
/// Password is meaningful only when Choice is Decrypt; the other choices carry an empty string.
/// </summary>
public sealed record DecryptionPromptResult(DecryptionPromptChoice Choice, string Password);

public enum DecryptionPromptChoice
{
    Decrypt,
    KeepEncrypted,
    Cancel
}

/// <summary>
/// "Decryption password needed" modal for the Restore screen. Gives the user three explicit
/// paths when the selected backup is encrypted: decrypt with a known password, restore the
/// .enc payload as-is, or cancel and pick a different backup.
/// </summary>
public partial class DecryptionPasswordWindow : ChromelessWindow
{
    public DecryptionPasswordWindow(string fileLabel, string message)
    {
        InitializeComponent();
        FileText.Text = fileLabel;
        MessageText.Text = $"{message} Yedeğin şifrelendiği parolayı girin.";
        Loaded += (_, _) => PasswordInput.Focus();
    }

    public string Password { get; private set; } = string.Empty;
    /// <summary>
    /// Cancel leaves Choice at its default, Decrypt, unless OnCancelClick ran, so callers should
    /// check DialogResult first.
    /// </summary>
    public DecryptionPromptChoice Choice { get; private set; }

    private void OnDecryptClick(object sender, RoutedEventArgs e)
    {
        // An empty password is refused only for decryption; KeepEncrypted needs none.
        if (string.IsNullOrEmpty(PasswordInput.Password))
        {
            ErrorText.Visibility = Visibility.Visible;
            PasswordInput.Focus();
            return;
        }

        Password = PasswordInput.Password;
        Choice = DecryptionPromptChoice.Decrypt;
        DialogResult = true;
        Close();
    }

    private void OnKeepEncryptedClick(object sender, RoutedEventArgs e)
    {
        // KeepEncrypted still returns true, so a true DialogResult alone does not mean a password
        // was given.
        Choice = DecryptionPromptChoice.KeepEncrypted;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Choice = DecryptionPromptChoice.Cancel;
        DialogResult = false;
        Close();
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter always means decrypt, never keep encrypted.
            OnDecryptClick(sender, e);
        }
    }
}
