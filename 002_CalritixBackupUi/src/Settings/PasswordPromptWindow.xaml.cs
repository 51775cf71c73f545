/*
 * Modal that asks for a password and checks it with BackupPasswordHasher.Verify against the
 * SecurityPasswordOptions passed in. OK or Enter runs the check; a match closes with true, and
 * Cancel closes with false.
 */
using System.Windows;
using System.Windows.Input;
using Syncfusion.Windows.Shared;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Security;
using UiControls = System.Windows.Controls;

namespace Calritix.Backup.Ui.Settings;

/// <summary>
/// Modal prompt that asks the user to re-enter their backup password. Returns true
/// only when the entered password verifies against the stored options.
/// </summary>
public partial class PasswordPromptWindow : ChromelessWindow
{
    private readonly SecurityPasswordOptions expected;

    public PasswordPromptWindow(SecurityPasswordOptions expected, string title, string message)
    {
        this.expected = expected;
        InitializeComponent();
        // Title and message come from the caller, so the same prompt serves different
        // confirmations.
        Title = title;
        MessageText.Text = message;
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (BackupPasswordHasher.Verify(PasswordInput.Password, expected))
        {
            DialogResult = true;
            Close();
            return;
        }

        // On a mismatch the window stays open: the error is shown and the field is cleared and
        // refocused so the user can retype.
        ErrorText.Visibility = Visibility.Visible;
        PasswordInput.Clear();
        PasswordInput.Focus();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnOkClick(sender, e);
        }
    }
}
