/*
 * Collects a reset code and a new password for a user name fixed at construction, then checks the
 * code against that user's stored reset data and completes the reset. The constructor builds the
 * whole dialog in code and themes it through resource keys. ResetPasswordAsync first rejects empty
 * or mismatched input locally, then loads the user's reset row. It accepts the code only when the
 * account is active, fewer than 5 attempts are recorded, the expiry lies in the future and the
 * hash matches. Any rejection increments the attempt counter and shows the same message. On
 * success it sets SuccessUserName and closes with DialogResult true, so the caller can read the
 * name after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Security;
using AppMessageBox = Calritix.Platform.MessageBox.Ui.AppMessageBox;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfWindows = System.Windows;

namespace Calritix.Ded.Desktop.Modules;

public sealed class PasswordResetDialog : Syncfusion.Windows.Shared.ChromelessWindow
{
    private readonly KestakipDataService _dataService;
    private readonly string _pendingUserName;
    private readonly TextBox _codeBox;
    private readonly PasswordBox _newPasswordBox;
    private readonly PasswordBox _confirmPasswordBox;
    private readonly TextBlock _step2Status;
    private readonly WpfButton _resetButton;

    /// <summary>
    /// Stays null unless a reset completed; it is set just before DialogResult becomes true.
    /// </summary>
    public string? SuccessUserName { get; private set; }

    public PasswordResetDialog(KestakipDataService dataService, string pendingUserName)
    {
        _dataService = dataService;
        // This name drives the info text and every data-service call, and the dialog offers no way
        // to change it.
        _pendingUserName = pendingUserName;

        Title = "Parola Sıfırlama";
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/appico.ico"));
        Width = 440;
        SizeToContent = WpfWindows.SizeToContent.Height;
        ResizeMode = WpfWindows.ResizeMode.NoResize;
        ShowIcon = true;
        ShowTitle = true;
        TitleBarHeight = 44;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        CloseButtonTemplate = DialogChrome.CloseButtonTemplate();
        CornerRadius = new WpfWindows.CornerRadius(0);
        ResizeBorderThickness = new WpfWindows.Thickness(0);
        BorderThickness = new WpfWindows.Thickness(0);
        WindowStartupLocation = WpfWindows.WindowStartupLocation.CenterOwner;
        // Resource references rather than fixed brushes let a theme change at runtime recolour the
        // open dialog.
        SetResourceReference(TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        SetResourceReference(TitleBarForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(ResizeBorderBrushProperty, "BorderBrush");

        _codeBox = DialogChrome.DialogTextBox(50d);
        _codeBox.Margin = new WpfWindows.Thickness(0, 0, 0, 14);
        // Caps input at 6 characters but does not restrict it to digits; a non-digit code simply
        // fails the hash comparison later.
        _codeBox.MaxLength = 6;
        _newPasswordBox = DialogChrome.DialogPasswordBox(50d);
        _newPasswordBox.Margin = new WpfWindows.Thickness(0, 0, 0, 14);
        _confirmPasswordBox = DialogChrome.DialogPasswordBox(50d);
        _confirmPasswordBox.Margin = new WpfWindows.Thickness(0, 0, 0, 4);

        var border = new Border
        {
            BorderThickness = new WpfWindows.Thickness(1)
        };
        border.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var grid = new Grid { Margin = new WpfWindows.Thickness(24) };

        var infoText = new TextBlock
        {
            Text = $"Eğer '{_pendingUserName}' kullanıcı adına kayıtlı bir e-posta varsa, bir kod gönderildi. Kodu ve yeni parolanızı girin.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new WpfWindows.Thickness(0, 0, 0, 14)
        };
        infoText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var codeLabel = Label("E-posta ile gelen 6 haneli kod");
        var passwordLabel = Label("Yeni Parola");
        var confirmLabel = Label("Yeni Parola (Tekrar)");

        // Starts collapsed and is only made visible by ShowStep2Status; nothing hides it again, so
        // the last message stays on screen.
        _step2Status = new TextBlock
        {
            Margin = new WpfWindows.Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Visibility = WpfWindows.Visibility.Collapsed
        };
        _step2Status.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");

        var cancelButton = new WpfButton { Width = 110, Height = 38, Content = "Vazgeç" };
        // Setting DialogResult closes a window shown with ShowDialog.
        cancelButton.Click += (_, _) => DialogResult = false;
        _resetButton = new WpfButton { Width = 150, Height = 38, Content = "Parolayı Sıfırla" };
        _resetButton.Click += async (_, _) => await ResetPasswordAsync();

        var actions = new Grid { Margin = new WpfWindows.Thickness(0, 20, 0, 0) };
        // The star column takes all spare width and pushes both buttons to the right edge, while
        // the fixed 10-unit column separates them.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, WpfWindows.GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(10) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        Grid.SetColumn(cancelButton, 1);
        Grid.SetColumn(_resetButton, 3);
        actions.Children.Add(cancelButton);
        actions.Children.Add(_resetButton);

        var stack = new StackPanel();
        stack.Children.Add(infoText);
        stack.Children.Add(codeLabel);
        stack.Children.Add(_codeBox);
        stack.Children.Add(passwordLabel);
        stack.Children.Add(_newPasswordBox);
        stack.Children.Add(confirmLabel);
        stack.Children.Add(_confirmPasswordBox);
        stack.Children.Add(_step2Status);
        stack.Children.Add(actions);

        grid.Children.Add(stack);
        border.Child = grid;
        Content = border;
    }

    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new WpfWindows.Thickness(0, 0, 0, 6) };
        label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        return label;
    }

    private async Task ResetPasswordAsync()
    {
        // The code is trimmed so stray spaces do not change its hash, but the passwords are used
        // exactly as typed.
        var code = (_codeBox.Text ?? string.Empty).Trim();
        var newPassword = _newPasswordBox.Password;
        var confirm = _confirmPasswordBox.Password;

        // Checks run in this order, and the first failure shows its message without touching the
        // data service.
        if (string.IsNullOrWhiteSpace(code)) { ShowStep2Status("Kod boş olamaz."); return; }
        if (string.IsNullOrWhiteSpace(newPassword)) { ShowStep2Status("Yeni parola boş olamaz."); return; }
        if (newPassword != confirm) { ShowStep2Status("Yeni parola tekrarı eşleşmiyor."); return; }

        // Disabled before the first await so a second click cannot start a parallel attempt; the
        // finally block re-enables it on every path, including exceptions.
        _resetButton.IsEnabled = false;
        try
        {
            var row = await _dataService.GetUserForPasswordResetAsync(_pendingUserName);
            // A missing user gets the same message as a wrong code.
            if (row is null)
            {
                ShowStep2Status("Kod hatalı veya süresi dolmuş.");
                return;
            }

            // A null Aktif counts as inactive, null attempts as 0, and a null expiry or hash makes
            // the code invalid below.
            var active = row["Aktif"] != DBNull.Value && Convert.ToBoolean(row["Aktif"]);
            var attempts = row["ResetCodeAttempts"] == DBNull.Value ? 0 : Convert.ToInt32(row["ResetCodeAttempts"]);
            DateTime? expires = row["ResetCodeExpiresUtc"] == DBNull.Value ? null : Convert.ToDateTime(row["ResetCodeExpiresUtc"]);
            var storedHash = row["ResetCodeHash"] == DBNull.Value ? null : row["ResetCodeHash"].ToString();

            // The expiry is compared with UtcNow, and hashes must match ordinally. Example: 4
            // recorded attempts, expiry 10 minutes ahead and a matching hash pass; 5 attempts fail
            // even with the right code.
            var codeValid = active
                && attempts < 5
                && expires.HasValue
                && expires.Value > DateTime.UtcNow
                && !string.IsNullOrEmpty(storedHash)
                && string.Equals(storedHash, PasswordHashing.HashResetCode(code), StringComparison.Ordinal);

            if (!codeValid)
            {
                // A failure while incrementing is swallowed so the user still sees the generic
                // message instead of an exception.
                try { await _dataService.IncrementPasswordResetAttemptsAsync(_pendingUserName); } catch { /* best-effort */ }
                ShowStep2Status("Kod hatalı veya süresi dolmuş.");
                return;
            }

            // If this throws, the exception leaves the method after the finally block, and
            // SuccessUserName stays null.
            await _dataService.CompletePasswordResetAsync(_pendingUserName, newPassword);
            SuccessUserName = _pendingUserName;
            AppMessageBox.Show("Parolanız sıfırlandı. Yeni parolanızla giriş yapabilirsiniz.", "Başarılı", WpfWindows.MessageBoxButton.OK, WpfMessageBoxImage.Information);
            DialogResult = true;
        }
        finally
        {
            _resetButton.IsEnabled = true;
        }
    }

    private void ShowStep2Status(string message)
    {
        _step2Status.Text = message;
        _step2Status.Visibility = WpfWindows.Visibility.Visible;
    }
}
