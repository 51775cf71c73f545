/*
 * Modal prompt that collects a non-empty password. The OK button, the Enter key and Cancel all set
 * DialogResult and close the window. Password is filled only after a successful OK.
 */
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Backup.Ui.Settings;

/// <summary>
/// Düz parola soran pencere. Boş parola kabul edilmez; parola alanında Enter tuşu onaylar.
/// </summary>
public partial class PlainPasswordPromptWindow : ChromelessWindow
{
    public string Password { get; private set; } = string.Empty;

    public PlainPasswordPromptWindow(string title, string message)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        // Focus is set once the window has loaded, so the user can type immediately.
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // An empty entry shows the error text and refocuses the box instead of closing; only
        // emptiness is checked, so a whitespace-only password passes.
        if (string.IsNullOrEmpty(PasswordInput.Password))
        {
            ErrorText.Visibility = Visibility.Visible;
            PasswordInput.Focus();
            return;
        }

        Password = PasswordInput.Password;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnPasswordKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            OnOkClick(sender, e);
        }
    }
}
