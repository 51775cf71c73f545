/*
 * Asks for a user name and, on Kod Gönder, looks the user up. For an active user with an e-mail
 * address, it creates a six-digit reset code, stores only its hash with a 15-minute expiry, and
 * e-mails the plain code over SMTP built from the saved application settings. For any non-blank
 * name, the dialog then closes with DialogResult true and PendingUserName set. This happens
 * whether the user was found, was inactive or had no e-mail, and whether storing or sending
 * failed, because those failures are caught and ignored. Only an empty name keeps the dialog open
 * with an error message.
 */
using Calritix.Platform.Common.Email;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Calritix.Ded.Application.Email;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Desktop.Services;
using Syncfusion.Windows.Shared;

namespace Calritix.Ded.Desktop.Modules;

public sealed class ForgotPasswordDialog : ChromelessWindow
{
    private readonly KestakipDataService _dataService;
    /// <summary>
    /// Read on every send rather than once, so SMTP settings saved after the dialog opened are
    /// used.
    /// </summary>
    private readonly ApplicationSettingsStore _settingsStore = new();
    private readonly TextBox _userNameBox = new() { Height = 34, Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBlock _step1Status;
    private readonly Button _sendCodeButton;
    /// <summary>
    /// Set only just before the dialog closes with a true result, so an empty value means no code
    /// was requested.
    /// </summary>
    public string PendingUserName { get; private set; } = string.Empty;

    public ForgotPasswordDialog(KestakipDataService dataService)
    {
        _dataService = dataService;
        Title = "Şifremi Unuttum";
        Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/appico.ico"));
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowIcon = true;
        ShowTitle = true;
        TitleBarHeight = 44;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        CloseButtonTemplate = DialogChrome.CloseButtonTemplate();
        CornerRadius = new CornerRadius(0);
        ResizeBorderThickness = new Thickness(0);
        BorderThickness = new Thickness(0);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(TitleBarBackgroundProperty, "HeaderBackgroundBrush");
        SetResourceReference(TitleBarForegroundProperty, "PrimaryTextBrush");
        SetResourceReference(ResizeBorderBrushProperty, "BorderBrush");

        var border = new Border { BorderThickness = new Thickness(1) };
        border.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var content = new Grid { Margin = new Thickness(24) };

        var title = new TextBlock
        {
            Text = "Kullanıcı adınızı girin. Eğer sistemde kayıtlı bir e-postanız varsa, size bir sıfırlama kodu gönderilecek.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var userLabel = new TextBlock { Text = "Kullanıcı Adı", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        userLabel.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");

        _step1Status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _step1Status.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var cancel = new Button { Width = 110, Height = 38, Content = "Vazgeç" };
        cancel.Click += (_, _) => DialogResult = false;

        _sendCodeButton = new Button { Width = 130, Height = 38, Content = "Kod Gönder" };
        // Awaiting keeps the finally block in SendCodeAsync, which re-enables the button, running
        // only after the whole send has completed.
        _sendCodeButton.Click += async (_, _) => await SendCodeAsync();

        var buttons = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(cancel, 1);
        Grid.SetColumn(_sendCodeButton, 3);
        buttons.Children.Add(cancel);
        buttons.Children.Add(_sendCodeButton);

        var stack = new StackPanel();
        stack.Children.Add(title);
        stack.Children.Add(userLabel);
        stack.Children.Add(_userNameBox);
        stack.Children.Add(_step1Status);
        stack.Children.Add(buttons);
        content.Children.Add(stack);
        border.Child = content;
        Content = border;
    }

    private async System.Threading.Tasks.Task SendCodeAsync()
    {
        var userName = (_userNameBox.Text ?? string.Empty).Trim();
        // Returns before the button is disabled, so the user can correct the name and retry right
        // away.
        if (string.IsNullOrWhiteSpace(userName)) { ShowStep1Status("Kullanıcı adı boş olamaz."); return; }

        // Disabled for the duration of the lookup, storage and mail, so repeated clicks cannot
        // start a second request.
        _sendCodeButton.IsEnabled = false;
        try
        {
            System.Data.DataRow? user = null;
            // A failed lookup is treated exactly like an unknown user name.
            try { user = await _dataService.GetUserForPasswordResetAsync(userName); } catch { }

            if (user != null)
            {
                // Aktif must be non-null and convert to true; Convert.ToBoolean accepts a bool, a
                // number (1 gives true, 0 false) or the strings "True"/"False".
                var activeOk = user["Aktif"] != DBNull.Value && Convert.ToBoolean(user["Aktif"]);
                var email = user["Email"] == DBNull.Value ? null : user["Email"].ToString();
                if (activeOk && !string.IsNullOrWhiteSpace(email))
                {
                    // The upper bound of GetInt32 is exclusive, so codes run from 100000 to 999998
                    // and always have six digits.
                    var code = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
                    // Only this hash is persisted; the plain code exists only in memory and in the
                    // e-mail body.
                    var codeHash = PasswordHashing.HashResetCode(code);
                    try
                    {
                        // The expiry is 15 minutes from now in UTC. Storing comes first in the
                        // same try block, so if storing throws no mail is sent, while a mail
                        // failure leaves the stored code in place.
                        await _dataService.SetPasswordResetCodeAsync(userName, codeHash, DateTime.UtcNow.AddMinutes(15));
                        var settings = _settingsStore.Read();
                        var smtp = SmtpEmailServiceFactory.CreateFromSettings(settings);
                        await smtp.SendAsync(new Calritix.Ded.Application.Email.EmailMessage
                        {
                            To = email,
                            Subject = "Calritix Kesinti Takip - Parola Sıfırlama Kodu",
                            Body = ActivationEmailTemplates.BuildPasswordResetCodeHtml(code, "Calritix Kesinti Takip"),
                            IsHtml = true
                        });
                    }
                    catch { }
                }
            }

            // Reached for every non-blank name, whatever happened above.
            PendingUserName = userName;
            DialogResult = true;
        }
        finally
        {
            _sendCodeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Once shown, the label stays visible in the danger colour, and later messages only replace
    /// its text.
    /// </summary>
    private void ShowStep1Status(string message)
    {
        _step1Status.Text = message;
        _step1Status.Visibility = Visibility.Visible;
        _step1Status.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
    }
}
