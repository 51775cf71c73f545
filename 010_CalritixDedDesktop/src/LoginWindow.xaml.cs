/*
 * Shows a chromeless login dialog, checks the credentials through the legacy database login
 * service and reports the result to the caller through DialogResult and the Authenticated
 * properties. When the window loads, and again before each login attempt, it asks the service for
 * the user count. If that count is zero it offers to create an administrator, and declining closes
 * the dialog with false. The settings store supplies the remembered user name at construction and
 * is written back only after a successful login. ShowStatus drives the status text and colours,
 * and SetBusy disables input while a service call is awaited.
 */
using Calritix.Ded.Desktop.Modules.Pages;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Domain.Settings;
using Calritix.Platform.MessageBox.Ui;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.Windows.Shared;

namespace Calritix.Ded.Desktop;

[SuppressMessage(
    "Microsoft.Maintainability",
    "CA1515:Make public types internal",
    Justification = "WPF XAML markup compilation requires a public partial type so marker-assembly discovery can load this view.")]
public partial class LoginWindow : ChromelessWindow
{
    /// <summary>
    /// Settings are read from the store each time they are needed rather than cached, so each step
    /// works on the values stored at that moment.
    /// </summary>
    private readonly ApplicationSettingsStore _settingsStore = new();
    private readonly LegacyDatabaseLoginService _loginService = new LegacyDatabaseLoginService();
    /// <summary>
    /// Blocks LoginButton_Click from running twice at once, because both the button and the Enter
    /// key in PasswordBox call it and the handler yields at each await.
    /// </summary>
    private bool _loginInProgress;

    public LoginWindow()
    {
        InitializeComponent();

        var settings = _settingsStore.Read();
        // The name is prefilled only when the user chose to be remembered and a name was stored;
        // focus then goes straight to the password.
        if (settings.RememberMe && !string.IsNullOrWhiteSpace(settings.LastUserName))
        {
            UserNameTextBox.Text = settings.LastUserName;
            RememberMeCheckBox.IsChecked = true;
            PasswordBox.Focus();
        }

        StatusTextBlock.Text = "Kullanıcı adı ve şifrenizi giriniz.";
        DevModeButton.Visibility = Visibility.Collapsed;

        // Enter in the password box runs the same path as the login button, so the re-entry guard
        // also covers repeated Enter presses.
        PasswordBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                LoginButton_Click(this, new RoutedEventArgs());
            }
        };

        UserNameTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                PasswordBox.Focus();
            }
        };

        Loaded += LoginWindow_Loaded;
    }

    /// <summary>
    /// These are filled only after a successful LoginAsync, just before DialogResult becomes true;
    /// read them after ShowDialog returns true, because otherwise they stay empty or false.
    /// </summary>
    public string AuthenticatedUserName { get; private set; } = string.Empty;

    public bool AuthenticatedIsAdmin { get; private set; }

    public string AuthenticatedEmail { get; private set; } = string.Empty;

    private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the message box and
        // dialog code below requires.
        await EnsureAdminUserExistsIfNeededAsync().ConfigureAwait(true);
    }

    private async Task EnsureAdminUserExistsIfNeededAsync()
    {
        var settings = _settingsStore.Read();

        try
        {
            var userCount = await _loginService.GetUserCountAsync(settings, CancellationToken.None).ConfigureAwait(true);

            // Only an exact count of zero starts first-run setup. Any exception from the count
            // query is swallowed below, so a failing connection leaves the window open for a
            // normal login attempt.
            if (userCount == 0)
            {
                var result = AppMessageBox.Show(
                    "Sistemde hiç kullanıcı bulunamadı.\n\nYönetici kullanıcısı oluşturulsun mu?",
                    "İlk Kurulum",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    var dialog = new CreateAdminUserWindow
                    {
                        Owner = this
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        ShowStatus("Yönetici kullanıcısı oluşturuldu. Giriş yapabilirsiniz.", false);
                    }
                }
                else
                {
                    // Setting DialogResult closes the window and returns false to the ShowDialog
                    // caller, so refusing to create an administrator ends the login.
                    DialogResult = false;
                }
            }
        }
        catch
        {
            // Passive startup check; login flow surfaces connection and permission problems.
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_loginInProgress)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(UserNameTextBox.Text))
        {
            ShowStatus("Kullanıcı adı boş olamaz.", true);
            UserNameTextBox.Focus();
            return;
        }

        _loginInProgress = true;
        // Input is disabled only around the settings read here. It is enabled again before the
        // admin check so that check's dialogs can be used, then disabled again for LoginAsync.
        SetBusy(true);
        ShowStatus("Bağlantılar doğrulanıyor...", false);

        var settings = _settingsStore.Read();
        SetBusy(false);

        // The first-run check runs again here, so a database that was unreachable or emptied since
        // load still gets the administrator prompt before the credentials are tried.
        await EnsureAdminUserExistsIfNeededAsync().ConfigureAwait(true);

        SetBusy(true);

        var result = await _loginService.LoginAsync(
            settings,
            UserNameTextBox.Text,
            PasswordBox.Password,
            CancellationToken.None)
            .ConfigureAwait(true);

        SetBusy(false);
        _loginInProgress = false;
        // The status is shown for both outcomes; on failure it is also repeated in a warning box
        // and the password is cleared.
        ShowStatus(result.Message, !result.Success);

        if (!result.Success)
        {
            AppMessageBox.Show(result.Message, "Giriş Başarısız", MessageBoxButton.OK, MessageBoxImage.Warning);
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        // Example: with the box unchecked, RememberMe becomes false and LastUserName is stored
        // empty, so the next constructor leaves the user name blank.
        settings.RememberMe = RememberMeCheckBox.IsChecked == true;
        settings.LastUserName = settings.RememberMe ? UserNameTextBox.Text : string.Empty;
        _settingsStore.Write(settings);

        AuthenticatedUserName = result.UserName;
        AuthenticatedIsAdmin = result.IsAdmin;
        AuthenticatedEmail = result.Email;

        DialogResult = true;
    }

    private void DevelopmentModeButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStatus("Geliştirme modu sadece Debug derlemede kullanılabilir.", true);
    }

    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        var dataService = new Data.KestakipDataService(null);
        var stepDialog = new Modules.ForgotPasswordDialog(dataService)
        {
            Owner = this
        };

        // The reset takes two steps. The first dialog must confirm and return a user name;
        // cancelling it or getting an empty name ends here without opening the reset dialog.
        if (stepDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(stepDialog.PendingUserName))
        {
            return;
        }

        var resetDialog = new Modules.PasswordResetDialog(dataService, stepDialog.PendingUserName)
        {
            Owner = this
        };

        // Success is reported only when the reset dialog confirms and names the user, and that
        // name is copied into the login field.
        if (resetDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(resetDialog.SuccessUserName))
        {
            UserNameTextBox.Text = resetDialog.SuccessUserName;
            PasswordBox.Focus();
            ShowStatus("Parolanız sıfırlandı. Yeni parolanızla giriş yapabilirsiniz.", false);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusTextBlock.Text = message;
        if (isError)
        {
            StatusBorder.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            StatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
            StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27));
        }
        else
        {
            // Clearing the local values lets the XAML or style defaults apply again, instead of
            // setting fixed neutral colours.
            StatusBorder.ClearValue(Border.BackgroundProperty);
            StatusBorder.ClearValue(Border.BorderBrushProperty);
            StatusTextBlock.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    private void SetBusy(bool isBusy)
    {
        UserNameTextBox.IsEnabled = !isBusy;
        PasswordBox.IsEnabled = !isBusy;
        Cursor = isBusy ? Cursors.Wait : Cursors.Arrow;
    }
}
